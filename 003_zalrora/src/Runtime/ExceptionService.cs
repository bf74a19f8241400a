using System;
using System.Threading.Tasks;

namespace zalrora.Runtime;

/// <summary>
/// Runs database work again when it fails on a timeout, as the palettes' refreshes ask.
/// </summary>
public static class ExceptionService
{
    /// <summary>
    /// Awaits the action; a command timeout (a timeout error anywhere in the exception chain) runs
    /// it again, up to three runs in all. Any other error, or the third timeout, is thrown.
    /// </summary>
    public static async Task RetryOnTimeoutAsync(Func<Task> action, int attempts = 3)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                await action();
                return;
            }
            catch (Exception ex) when (attempt < attempts && IsTimeout(ex))
            {
            }
        }
    }

    private static bool IsTimeout(Exception? ex)
    {
        for (; ex != null; ex = ex.InnerException)
        {
            // SQL Server reports a command timeout as error number -2.
            if (ex is TimeoutException || ex is Microsoft.Data.SqlClient.SqlException { Number: -2 })
            {
                return true;
            }
        }
        return false;
    }
}
