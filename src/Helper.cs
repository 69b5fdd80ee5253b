/*
 * Shared utilities. Wrappers run a delegate and then log, wrap and rethrow, or swallow its
 * exceptions. The file also formats fingerprints, byte sizes and MD5 hashes and extracts zips. The
 * logging wrappers go through LogException, which names the caller's stack frame when one is
 * given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace Cyvanix.Client.Win
{
	public static class Helper
	{
		/// <summary>
		/// Runs the action; a failure is logged and thrown again wrapped in a TException (a
		/// TException is thrown as it is).
		/// </summary>
		public static void TryCatchWrap<TException>(Action action, StackFrame callingFrame = null)
			where TException : Exception
		{
			TryCatchWrap<TException, object>(() =>
			{
				action();
				return null;
			}, callingFrame);
		}

		public static TResult TryCatchWrap<TException, TResult>(Func<TResult> func)
			where TException : Exception
		{
			return TryCatchWrap<TException, TResult>(func, null);
		}

		private static TResult TryCatchWrap<TException, TResult>(Func<TResult> func, StackFrame callingFrame)
			where TException : Exception
		{
			try
			{
				return func();
			}
			catch (Exception e)
			{
				LogException(e, callingFrame);

				// An exception that already has the wanted type is rethrown unchanged, which keeps
				// its stack trace, instead of being wrapped twice.
				if (e is TException)
					throw;

				// TException needs a public (string, Exception) constructor, as CyvanixException
				// has; without one, Activator throws MissingMethodException here.
				throw (TException)Activator.CreateInstance(typeof(TException), e.Message, e);
			}
		}

		/// <summary>
		/// Runs the action; a failure is logged and swallowed.
		/// </summary>
		public static void TryCatchLog(Action action, StackFrame callingFrame = null)
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				LogException(e, callingFrame);
			}
		}

		public static void TryCatchIgnore(Action action)
		{
			try
			{
				action();
			}
			catch
			{
			}
		}

		public static T TryCatchIgnore<T>(Func<T> func)
		{
			try
			{
				return func();
			}
			catch
			{
				// Any failure yields default(T), for example null for a reference type, which
				// Settings.Load then replaces with a new instance.
				return default(T);
			}
		}

		private static void LogException(Exception e, StackFrame callingFrame)
		{
			if (callingFrame != null)
				Logger.Log(callingFrame, "{0}", e);
			else
				Logger.Log(e);
		}

		/// <summary>
		/// Upper-case hex in groups of four separated by spaces.
		/// </summary>
		public static string GetFingerprintString(byte[] fingerprint)
		{
			var hex = BitConverter.ToString(fingerprint).Replace("-", "");
			// Example: bytes AB CD 01 give the hex ABCD01, and (6+3)/4 = 2 groups, so the result
			// is "ABCD 01"; the last group may be shorter.
			return string.Join(" ", Enumerable.Range(0, (hex.Length + 3) / 4)
				.Select(i => hex.Substring(i * 4, Math.Min(4, hex.Length - i * 4))));
		}

		public static string GetNiceSizeString(long bytes)
		{
			string[] units = { "B", "KB", "MB", "GB" };
			double size = bytes;
			var unit = 0;

			// Divides by 1024 until the size is below 1024 or the unit reaches GB; 1536 gives 1.5
			// KB, while 2 TB stays 2048 GB.
			while (size >= 1024 && unit < units.Length - 1)
			{
				size /= 1024;
				unit++;
			}

			// Plain bytes print the exact count; larger units round to one decimal with a dot in
			// every culture.
			return unit == 0
				? string.Format("{0} B", bytes)
				: string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} {1}", size, units[unit]);
		}

		public static void ExtractZip(byte[] zipContent, string targetDirectory)
		{
			Directory.CreateDirectory(targetDirectory);

			// Files that already exist in the target folder are always overwritten.
			using (var stream = new MemoryStream(zipContent))
				new FastZip().ExtractZip(stream, targetDirectory, FastZip.Overwrite.Always, null, null, null, true, true);
		}

		/// <summary>
		/// Lower-case hex MD5 of the UTF-8 bytes.
		/// </summary>
		public static string GetMd5String(string text)
		{
			using (var md5 = MD5.Create())
				return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
		}
	}
}
