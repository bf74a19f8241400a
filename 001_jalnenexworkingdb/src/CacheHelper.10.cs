namespace jalnenex.workingdb;

using Microsoft.EntityFrameworkCore;
using jalnenex.workingdb;
using belvetix;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;
using belvetix.Util;

public static partial class CacheHelper
{
}
