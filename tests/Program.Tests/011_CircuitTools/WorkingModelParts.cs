using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;

namespace Program.Tests.CircuitToolsTests;

/// <summary>Cuts the working model down to the tables a test needs.</summary>
internal static class WorkingModelParts
{
    public static void KeepOnly(ModelBuilder modelBuilder, params Type[] kept)
    {
        foreach (var set in typeof(WorkingDbModel).GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)))
        {
            var type = set.PropertyType.GetGenericArguments()[0];
            if (!kept.Contains(type)) modelBuilder.Ignore(type);
        }
    }
}
