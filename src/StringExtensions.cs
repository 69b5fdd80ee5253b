/*
 * Round-trips text through Base64 over UTF-8 bytes; FromBase64String throws FormatException on
 * malformed input.
 */
using System;
using System.Text;

namespace Cyvanix.Client.Win
{
	public static class StringExtensions
	{
		public static string ToBase64String(this string text)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
		}

		public static string FromBase64String(this string base64)
		{
			return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
		}
	}
}
