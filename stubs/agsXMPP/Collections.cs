// Stand-in for the agsXMPP library (own code written from the program's callers; a working XMPP client):
// a comparer of JIDs by their bare form.
using System;
using System.Collections;

namespace agsXMPP.Collections
{
	public class BareJidComparer : IComparer
	{
		/// <summary>
		/// Compares the bare JIDs ("user@server"), ignoring case; the resources do not count.
		/// </summary>
		public int Compare(object x, object y)
		{
			var a = x as Jid;
			var b = y as Jid;
			return string.Compare(a == null ? null : a.Bare, b == null ? null : b.Bare, StringComparison.OrdinalIgnoreCase);
		}
	}
}
