/*
 * Writes timestamped log lines to the debug output and, unless LogFileName is null, appends them
 * to a file. Every Log overload ends in Write, which stamps the time to the millisecond and
 * serializes output under one lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace Cyvanix.Client.Win
{
	public static class Logger
	{
		private static readonly object _syncRoot = new object();

		private static string _logFileName = "Kript.log";

		/// <summary>
		/// The log file in the working directory; null writes no file.
		/// </summary>
		public static string LogFileName
		{
			get { return _logFileName; }
			set { _logFileName = value; }
		}

		/// <summary>
		/// The frame skipFrames above this method's own: 1 is the method that calls it.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static StackFrame GetStackFrame(int skipFrames)
		{
			// NoInlining keeps this frame on the stack, so the count stays stable; 0 would be this
			// method itself.
			return new StackFrame(skipFrames);
		}

		public static void Log(string format, params object[] args)
		{
			// With no arguments the text is used as it is, so braces in it cannot break
			// string.Format.
			Write(args != null && args.Length > 0 ? string.Format(format, args) : format);
		}

		public static void Log(Exception exception)
		{
			Write(Convert.ToString(exception));
		}

		public static void Log(StackFrame callingFrame, string format, params object[] args)
		{
			var method = callingFrame.GetMethod();
			var caller = method != null ? method.DeclaringType + "." + method.Name : "?";
			Write(caller + ": " + (args != null && args.Length > 0 ? string.Format(format, args) : format));
		}

		private static void Write(string text)
		{
			var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, text);

			// The lock keeps each line whole and in order when several threads log at once.
			lock (_syncRoot)
			{
				Debug.WriteLine(line);

				if (LogFileName != null)
					File.AppendAllText(LogFileName, line + Environment.NewLine);
			}
		}
	}
}
