/*
 * Static class that holds a nullable last-scan time and a lock object.
 */
using System;

namespace zalrora.Infrastructure
{
    internal static class FileCache
    {
        private static DateTime? lastScan;
        private static readonly object SyncRoot = new object();
    }
}
