/*
 * Registers an empty module initializer, run once when the module loads.
 */
#nullable enable
using System.Runtime.CompilerServices;

namespace jalnenex
{
    internal static class DataModuleInit
    {
        [ModuleInitializer]
        internal static void Initialize()
        {
        }
    }
}
