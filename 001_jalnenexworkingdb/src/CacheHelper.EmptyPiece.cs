namespace jalnenex.workingdb;

using Microsoft.EntityFrameworkCore;
using jalnenex.workingdb;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;

public static partial class CacheHelper
{
}
