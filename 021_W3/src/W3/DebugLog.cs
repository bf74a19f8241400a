/*
 * Writes diagnostic text to the console. Leveled output depends on the static Level, and trace
 * output depends on whether the source object's full type name starts with one of the
 * colon-separated prefixes in tracedPrefixes. Every Trace variant formats its line as the type's
 * full name, " : ", and the message text; a null message adds nothing after the separator. Fail
 * and Fatal print their message and then throw an Exception carrying the same text, so a caller
 * never continues past them.
 */
using System;

namespace W3
{
	internal sealed class DebugLog
	{
		private static readonly string tracedPrefixes = null;

    public static readonly int Level = 0;

		public static void WriteLine(int minLevel, string message)
		{
			// Output happens only when Level is at least minLevel: with Level at 0, a call with
			// minLevel 1 returns here and a call with minLevel 0 prints.
			if (Level < minLevel)
			{
				return;
			}
			Console.WriteLine(message);
		}

		public static void WriteLine(object value)
		{
			Console.WriteLine(value);
			if (value is Exception)
			{
				Exception exception = (value as Exception);
				Console.Error.WriteLine(exception.StackTrace);
			}
		}

		public static void Write(object value)
		{
			Console.Write(value);
		}

    public static void Trace(object source, object message)
		{
			if (IsTraced(source))
			{
				string text2 = null;
				if (message != null)
				{
					text2 = message.ToString();
				}
				Console.WriteLine(source.GetType().FullName + " : " + text2);
			}
		}

    public static void Trace(object source, int minLevel, object message)
		{
			if (Level < minLevel)
			{
				return;
			}
			if (!IsTraced(source))
			{
				return;
			}
			string text2 = null;
			if (message != null)
			{
				text2 = message.ToString();
			}
			Console.WriteLine(source.GetType().FullName + " : " + text2);
		}

    public static void TraceInline(object source, object message)
		{
			if (IsTraced(source))
			{
				string text2 = null;
				if (message != null)
				{
					text2 = message.ToString();
				}
				Console.Write(source.GetType().FullName + " : " + text2);
			}
		}

		public static bool IsTraced(object source)
		{
			return IsTracedType(source.GetType().FullName);
		}

		public static bool IsTracedType(string typeName)
		{
			// With no prefix string no type counts as traced, so every Trace and TraceInline call
			// prints nothing.
			if (tracedPrefixes == null)
			{
				return false;
			}
			// Scans colon-separated segments. For "A:B" the loop tests "A" and the check after the
			// loop tests "B", the segment after the last colon. Empty segments, such as the one
			// between the colons in "A::B", are skipped.
			int separator = -1;
			int next = tracedPrefixes.IndexOf(':', separator + 1);
			while (next > separator)
			{
				int start = separator + 1;
				string prefix = tracedPrefixes.Substring(start, next - start);
				if (prefix.Length > 0 && typeName.StartsWith(prefix))
				{
					return true;
				}
				separator = next;
				next = tracedPrefixes.IndexOf(':', separator + 1);
			}
			next = tracedPrefixes.Length;
			if (next > separator + 1)
			{
				int start = separator + 1;
				string prefix = tracedPrefixes.Substring(start, next - start);
				if (prefix.Length > 0 && typeName.StartsWith(prefix))
				{
					return true;
				}
			}
			return false;
		}

		public static void Fail(object source, object message)
		{
			string text = null;
			if (message != null)
			{
				text = message.ToString();
			}
			Console.WriteLine(source.GetType().FullName + " : " + text);
			string text2 = null;
			if (message != null)
			{
				text2 = message.ToString();
			}
			throw new Exception(source.GetType().FullName + " : " + text2);
		}

		public static void Fatal(object message)
		{
			string text = null;
			if (message != null)
			{
				text = message.ToString();
			}
			Console.WriteLine("FATAL: " + text);
			string text2 = null;
			if (message != null)
			{
				text2 = message.ToString();
			}
			throw new Exception("FATAL: " + text2);
		}

    public static void Write(int minLevel, string message)
    {
      if (DebugLog.Level < minLevel)
        return;
      Console.Write(message);
    }

		public static void PrintStackTrace(Exception exception)
		{
			Console.Error.WriteLine(exception.StackTrace);
		}

		public static void PrintStackTrace()
		{
			PrintStackTrace(new Exception());
		}
	}
}
