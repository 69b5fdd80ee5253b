using System;
using System.IO;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Crypto;
using Xunit;

namespace Kript.Tests
{
	/// <summary>
	/// Key pair and messages, as KeysPanelViewModel, ChatViewModel and ContactsPanelViewModel join them.
	/// CyvanixKeyStore works under the working directory, so each test runs in a temporary one.
	/// </summary>
	public class KeyTests : IDisposable
	{
		private const string Password = "login-Password-1";
		private readonly TestScope _scope = new TestScope();
		private readonly AuthData _auth = ApiClient.Instance.Auth;

		public void Dispose()
		{
			_scope.Dispose();
		}

		private void LogIn(string cyvanixId, string email)
		{
			_auth.CyvanixId = cyvanixId;
			_auth.Email = email;
			_auth.Password = Password;
		}

		[Fact]
		public void GeneratedKeyPairIsFoundAndOpenedInTheStore()
		{
			LogIn("10000001", "owner@example.com");
			_scope.GenerateKeys(Password);

			var store = CyvanixKeyStore.Current;
			var publicKey = store.GetPublicKey("10000001");
			Assert.NotNull(publicKey);
			Assert.Equal(publicKey.KeyId, store.GetPrivateKey(publicKey.KeyId, Password).KeyId);
			Assert.False(store.PrivateKeyRequiresPassword(publicKey.KeyId));
			Assert.NotNull(store.MyLatestPrivateKey);
			Assert.Equal(publicKey.KeyId, store.MyLatestPrivateKey.KeyId);
		}

		[Fact]
		public void SecretKeyDoesNotOpenWithAWrongPassword()
		{
			LogIn("10000002", "owner@example.com");
			_scope.GenerateKeys(Password);
			string secretKeyFileName = "10000002/keys/latest.secret";
			long keyId = PgpHelper.ReadPrivateKey(secretKeyFileName, Password).KeyId;

			Assert.Throws<CyvanixCryptoException>(() => PgpHelper.ReadPrivateKey(secretKeyFileName, "wrong-password"));

			// A login password that does not open latest.secret leaves the key locked in the store.
			_auth.Password = "another-password";
			CyvanixKeyStore.Initialize("10000002");
			Assert.Null(CyvanixKeyStore.Current.MyLatestPrivateKey);
			Assert.True(CyvanixKeyStore.Current.PrivateKeyRequiresPassword(keyId));
			Assert.Throws<CyvanixCryptoException>(() => CyvanixKeyStore.Current.GetPrivateKey(keyId, "wrong-password"));
		}

		[Fact]
		public void MessageToTheRecipientsKeyIsDecryptedByTheRecipient()
		{
			const string text = "Meet at 10, gate B — Grüße";
			LogIn("10000003", "recipient@example.com");
			_scope.GenerateKeys(Password);
			string recipientPublicKey = File.ReadAllText("10000003/keys/latest.public");

			// Sender: ContactInfoViewModel.PublicKey stores the key from the key server, SendMessage encrypts.
			LogIn("10000004", "sender@example.com");
			CyvanixKeyStore.Initialize("10000004");
			CyvanixKeyStore.Current.SavePublicKeyToStore("10000003", recipientPublicKey);
			string body = PgpHelper.EncryptToArmoredMessage(text, CyvanixKeyStore.Current.GetPublicKey("10000003"));
			Assert.DoesNotContain("Meet", body);

			// Recipient: ContactsPanelViewModel.xmpp_OnMessage.
			LogIn("10000003", "recipient@example.com");
			CyvanixKeyStore.Initialize("10000003");
			var store = CyvanixKeyStore.Current;
			var pubKeyData = PgpHelper.GetPgpPublicKeyEncryptedData(body);
			Assert.True(store.SecretKeyExists(pubKeyData.KeyId));
			var pk = store.PrivateKeyRequiresPassword(pubKeyData.KeyId) ?
				store.GetPrivateKey(pubKeyData.KeyId, _auth.Password) :
				store.GetPrivateKey(pubKeyData.KeyId, "");
			Assert.Equal(text, PgpHelper.DecryptFromArmoredMessage(body, pk));
		}

		[Fact]
		public void AContactIdThatLeavesItsFolderIsRefusedByTheKeyStoreAndTheHistory()
		{
			LogIn("10000007", "owner@example.com");
			_scope.GenerateKeys(Password);
			string key = File.ReadAllText("10000007/keys/latest.public");

			// ContactInfoViewModel.PublicKey and ChatViewModel.History take the ID from the contact's JID.
			Assert.Throws<CyvanixCryptoException>(() => CyvanixKeyStore.Current.SavePublicKeyToStore("../../escaped", key));
			Assert.Throws<CyvanixCryptoException>(() => new PgpChatHistory("10000007", "x/../../../escaped"));
			Assert.Empty(Directory.GetFiles(".", "escaped*"));
			Assert.Empty(Directory.GetFiles("10000007", "escaped*"));
		}

		[Fact]
		public void MessageToAKeyTheStoreLacksIsNotDecrypted()
		{
			LogIn("10000005", "other@example.com");
			_scope.GenerateKeys(Password);
			string body = PgpHelper.EncryptToArmoredMessage("not for this device",
				CyvanixKeyStore.Current.GetPublicKey("10000005"));

			LogIn("10000006", "recipient@example.com");
			_scope.GenerateKeys(Password);
			var store = CyvanixKeyStore.Current;
			var pubKeyData = PgpHelper.GetPgpPublicKeyEncryptedData(body);
			Assert.False(store.SecretKeyExists(pubKeyData.KeyId));
			Assert.Throws<CyvanixCryptoException>(() => PgpHelper.DecryptFromArmoredMessage(body, store.MyLatestPrivateKey));
		}
	}
}
