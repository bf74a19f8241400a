/*
 * Declares an empty static class marked as supported only on Windows.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace AlriMex;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class ProcessMutexAccessor
{
}
