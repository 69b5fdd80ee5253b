/*
 * Checks PgpChatHistory, which stores one encrypted line per chat entry under the owner's id and
 * reads the newest ones back. The tests set ApiClient.Instance.Auth directly instead of logging
 * in. The first test writes with keys generated under the Auth password, while the second leaves
 * the key store empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Cyvanix.Client.Win;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Crypto;
using Xunit;

namespace Kript.Tests
{
	/// <summary>
	/// Chat history as ChatViewModel keeps it (AddMessage saves, ShowChatView reads back).
	/// </summary>
	public class ChatHistoryTests : IDisposable
	{
		private const string Password = "login-Password-1";
		private readonly TestScope _scope = new TestScope();
		private readonly AuthData _auth = ApiClient.Instance.Auth;

		public void Dispose()
		{
			_scope.Dispose();
		}

		[Fact]
		public void HistoryIsStoredEncryptedAndTheNewestEntriesAreReadBack()
		{
			_auth.CyvanixId = "20000001";
			_auth.Email = "owner@example.com";
			_auth.Password = Password;
			_scope.GenerateKeys(Password);

			var sent = new[] { "first words", "second: Grüße", "third and last" };
			var history = new PgpChatHistory(_auth.CyvanixId, "20000002");
			// Entry 1 is authored by the contact; every field goes in as Base64, and timestamps
			// run from 10:00:00 to 10:00:02.
			for (int i = 0; i < sent.Length; i++)
				history.AddEntry(new PgpChatEntry
				{
					AuthorCyvanixId = (i == 1 ? "20000002" : "20000001").ToBase64String(),
					Message = sent[i].ToBase64String(),
					Timestamp = ("10:00:0" + i).ToBase64String()
				});

			// Each line is Base64 of the serialized entry: look inside for the text and its Base64.
			string[] lines = File.ReadAllLines("20000001/history/history_20000002.txt");
			Assert.Equal(3, lines.Length);
			foreach (string line in lines)
			{
				string content = Encoding.UTF8.GetString(Convert.FromBase64String(line));
				// The first 8 Base64 characters encode only the first 6 bytes, so they appear
				// whenever a text's Base64 is stored; 10:00:0 is the prefix shared by every
				// timestamp.
				foreach (string text in sent.Concat(new[] { "10:00:0" }))
				{
					Assert.DoesNotContain(text, content);
					Assert.DoesNotContain(text.ToBase64String().Substring(0, 8), content);
				}
			}

			// A fresh instance reads from the file, and the last two entries come back oldest
			// first.
			var entries = new PgpChatHistory(_auth.CyvanixId, "20000002").ReadLastEntries(2);
			Assert.Equal(new[] { "second: Grüße", "third and last" }, entries.Select(e => e.Message.FromBase64String()));
			Assert.Equal(new[] { "20000002", "20000001" }, entries.Select(e => e.AuthorCyvanixId.FromBase64String()));
			Assert.Equal(new[] { "10:00:01", "10:00:02" }, entries.Select(e => e.Timestamp.FromBase64String()));
		}

		[Fact]
		public void WithoutTheOwnPublicKeyNothingIsWrittenInTheClear()
		{
			_auth.CyvanixId = "20000003";
			_auth.Password = Password;
			CyvanixKeyStore.Initialize(_auth.CyvanixId);

			var history = new PgpChatHistory(_auth.CyvanixId, "20000004");
			Assert.Throws<CyvanixCryptoException>(() => history.AddEntry(new PgpChatEntry
			{
				AuthorCyvanixId = "20000003".ToBase64String(),
				Message = "plain words".ToBase64String(),
				Timestamp = "10:00:00".ToBase64String()
			}));
			// ReadAllLines would throw on a missing file, so the file exists but no line reached
			// it.
			Assert.Empty(File.ReadAllLines("20000003/history/history_20000004.txt"));
		}
	}
}
