/*
 * A serializable record of one chat message: the author's ID, the text and a timestamp string.
 */
using System;

namespace Cyvanix.Client.Win.Crypto
{
	[Serializable]
	public class PgpChatEntry
	{
		public string AuthorCyvanixId { get; set; }

		public string Message { get; set; }

		public string Timestamp { get; set; }
	}
}
