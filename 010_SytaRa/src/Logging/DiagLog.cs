using System.Diagnostics;
using Serilog;

namespace SytaRa.Logging
{
	/// <summary>
	/// Development-only structured logging. The calls compile to nothing unless
	/// the build defines <c>DEBUG</c> (set in Debug configurations). In a
	/// Release build the condition is false, so the arguments are never
	/// evaluated.
	/// </summary>
	public static class DiagLog
	{
		/// <summary>
		/// Conditional drops the whole call, argument expressions included, from builds without
		/// DEBUG, so arguments must have no needed side effects.
		/// </summary>
		[Conditional("DEBUG")]
		public static void Info(string messageTemplate, params object[] args) =>
			Log.Information(messageTemplate, args);
	}
}
