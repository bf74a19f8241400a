/*
 * Writes an exception to the Serilog error log, tagged with the caller's file name, line and
 * member, which the compiler supplies through the caller attributes.
 */
using System.IO;

using System.Runtime.CompilerServices;




using Serilog;

namespace SytaRa.Logging
{
	public static class ErrorLogger
	{
		public static void LogException(
			System.Exception ex,
			string context = "",
			[CallerMemberName] string member = "",
			[CallerFilePath] string file = "",
			[CallerLineNumber] int line = 0
		)
		{
			// A blank or whitespace context selects the shorter template, so no empty Context slot
			// is logged.
			if (string.IsNullOrWhiteSpace(context))
			{
				Log.Error(
					ex,
					"Unhandled exception in {File}:{Line} {Member}: {Message}",
					Path.GetFileName(file),
					line,
					member,
					ex.Message
				);
			}
			else
			{
				Log.Error(
					ex,
					"Unhandled exception in {File}:{Line} {Member} {Context}: {Message}",
					Path.GetFileName(file),
					line,
					member,
					context,
					ex.Message
				);
			}
		}
	}
}
