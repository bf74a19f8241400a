/*
 * Wraps the synchronous segment-handle validation in an awaitable task.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb
{
    public partial class WorkingDbModel : DbContext
    {
        public async Task<ValidationResult> ValidateAsync()
        {
            // Runs the synchronous check on a thread-pool thread so the caller is not blocked.
            return await Task.Run(() => ValidateSegmentHandles());
        }
    }
}
