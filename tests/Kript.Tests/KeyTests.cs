/*
 * Tests the PGP key pair's life with CyvanixKeyStore and PgpHelper. They cover generation, locking
 * by password, encrypting to a contact, refusing tampered data, overwriting longer key files, keys
 * made in the same second, contact ids with path segments and keys the store lacks. Each test gets
 * a fresh TestScope, so key files go under a temporary working directory. LogIn sets the shared
 * Auth fields that GenerateKeys and the store read. A test switches user by calling LogIn and then
 * CyvanixKeyStore.Initialize for that id.
 */
using System;
using System.IO;
using System.Text;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Crypto;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;
using Xunit;

namespace Kript.Tests
{
	/// <summary>
	/// Key pair and messages, as KeysPanelViewModel, ChatViewModel and ContactsPanelViewModel join them.
	/// CyvanixKeyStore works under the working directory, so each test runs in a temporary one.
	/// </summary>
	public class KeyTests : IDisposable
	{
		/// <summary>
		/// The keys are generated with the same string as the login password, which is why the
		/// store can open the secret key on its own.
		/// </summary>
		private const string Password = "login-Password-1";
		private readonly TestScope _scope = new TestScope();
		/// <summary>
		/// This is the process-wide Auth object. Changes made here are undone by the scope's
		/// Dispose.
		/// </summary>
		private readonly AuthData _auth = ApiClient.Instance.Auth;

		public void Dispose()
		{
			_scope.Dispose();
		}

		/// <summary>
		/// Only sets the Auth fields that the key store and GenerateKeys read. No server is
		/// contacted.
		/// </summary>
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
			// False because the login password opens latest.secret, so the store already holds the
			// key unlocked.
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
			// The key ID is read with the right password first, so it can be looked up after the
			// store is rebuilt.
			long keyId = PgpHelper.ReadPrivateKey(secretKeyFileName, Password).KeyId;

			Assert.Throws<CyvanixCryptoException>(() => PgpHelper.ReadPrivateKey(secretKeyFileName, "wrong-password"));

			// A login password that does not open latest.secret leaves the key locked in the store.
			_auth.Password = "another-password";
			// Initialize reloads the store for this id under the new Auth.Password. That password
			// does not open the secret key, so no latest private key is set.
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
			// The recipient's armored public key is read before switching users, standing where
			// the key server's copy would be.
			string recipientPublicKey = File.ReadAllText("10000003/keys/latest.public");

			// Sender: ContactInfoViewModel.PublicKey stores the key from the key server, SendMessage encrypts.
			LogIn("10000004", "sender@example.com");
			// The store now belongs to the sender's folder, which has no generated keys of its
			// own.
			CyvanixKeyStore.Initialize("10000004");
			CyvanixKeyStore.Current.SavePublicKeyToStore("10000003", recipientPublicKey);
			string body = PgpHelper.EncryptToArmoredMessage(text, CyvanixKeyStore.Current.GetPublicKey("10000003"));
			Assert.DoesNotContain("Meet", body);

			// Recipient: ContactsPanelViewModel.xmpp_OnMessage.
			LogIn("10000003", "recipient@example.com");
			CyvanixKeyStore.Initialize("10000003");
			var store = CyvanixKeyStore.Current;
			// The key ID comes from the message's public-key-encrypted session key packet. It is
			// how the recipient's store finds the matching secret key.
			var pubKeyData = PgpHelper.GetPgpPublicKeyEncryptedData(body);
			Assert.True(store.SecretKeyExists(pubKeyData.KeyId));
			// Since the key password equals the login password, the store already holds the key
			// open and the second branch is taken.
			var pk = store.PrivateKeyRequiresPassword(pubKeyData.KeyId) ?
				store.GetPrivateKey(pubKeyData.KeyId, _auth.Password) :
				store.GetPrivateKey(pubKeyData.KeyId, "");
			Assert.Equal(text, PgpHelper.DecryptFromArmoredMessage(body, pk));
		}

		/// <summary>
		/// Flips the last byte of the armored data: the end of the integrity check, so the content still decompresses.
		/// </summary>
		private static byte[] TamperArmored(byte[] armored)
		{
			byte[] data;
			// The armor is removed first, so the flip hits the binary PGP data rather than base64
			// text.
			using (var input = new ArmoredInputStream(new MemoryStream(armored)))
				data = Streams.ReadAll(input);
			data[data.Length - 1] ^= 1;
			var output = new MemoryStream();
			// ArmoredOutputStream writes a fresh armor checksum. Only the PGP integrity check can
			// then notice the change.
			using (var armor = new ArmoredOutputStream(output))
				armor.Write(data, 0, data.Length);
			// Read after the using block, because the armor's footer is written when the stream is
			// disposed.
			return output.ToArray();
		}

		[Fact]
		public void MessageAndFileChangedOnTheWayAreRefused()
		{
			LogIn("10000008", "owner@example.com");
			_scope.GenerateKeys(Password);
			var store = CyvanixKeyStore.Current;
			var publicKey = store.GetPublicKey("10000008");
			var privateKey = store.GetPrivateKey(publicKey.KeyId, Password);

			// ChatViewModel.SendMessage, then ContactsPanelViewModel.xmpp_OnMessage.
			string body = PgpHelper.EncryptToArmoredMessage("pay 10 to 10000009", publicKey);
			string changed = Encoding.UTF8.GetString(TamperArmored(Encoding.UTF8.GetBytes(body)));
			Assert.Throws<CyvanixCryptoException>(() => PgpHelper.DecryptFromArmoredMessage(changed, privateKey));

			// ChatViewModel.SendFile, then DownloadAndDecryptFile.
			File.WriteAllText("report.txt", "quarterly figures");
			var encrypted = new MemoryStream();
			PgpHelper.EncryptFile(encrypted, publicKey, "report.txt", SymmetricKeyAlgorithmTag.Cast5, true, true);
			Assert.Throws<CyvanixCryptoException>(() =>
				PgpHelper.DecryptFile(new MemoryStream(TamperArmored(encrypted.ToArray())), "saved.txt", privateKey));
			// A refused file decryption leaves no output file behind.
			Assert.False(File.Exists("saved.txt"));
		}

		[Fact]
		public void KeysGeneratedOverLongerOldKeyFilesReplaceThem()
		{
			// Files of 20000 characters are longer than new keys. If the old files were not
			// truncated, leftover 'x' characters would follow the END line and EndsWith would
			// fail.
			File.WriteAllText("old.secret", new string('x', 20000));
			File.WriteAllText("old.public", new string('x', 20000));
			PgpHelper.GenerateKeyForGPG("10000010 <owner@example.com>", Password, "old.secret", "old.public");

			Assert.EndsWith("-----END PGP PRIVATE KEY BLOCK-----", File.ReadAllText("old.secret").TrimEnd());
			Assert.EndsWith("-----END PGP PUBLIC KEY BLOCK-----", File.ReadAllText("old.public").TrimEnd());
		}

		[Fact]
		public void StoreKeepsKeysCreatedInTheSameSecondAndDeletesAKeyAddedTwice()
		{
			LogIn("10000011", "owner@example.com");
			_scope.GenerateKeys(Password);

			// Two contacts whose keys were made in the same second, as ContactInfoViewModel.PublicKey stores them.
			var generator = new RsaKeyPairGenerator();
			// RSA with public exponent 65537 and a 1024-bit modulus.
			generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), new SecureRandom(), 1024, 8));
			// Both contact keys get the same creation time, and the store must still keep them
			// apart.
			DateTime created = DateTime.UtcNow;
			foreach (string contact in new[] { "10000012", "10000013" })
			{
				var keyPair = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, generator.GenerateKeyPair(), created);
				var ring = new PgpKeyRingGenerator(PgpSignature.PositiveCertification, keyPair, contact,
					SymmetricKeyAlgorithmTag.Aes256, "pw".ToCharArray(), true, null, null, new SecureRandom());
				var armored = new MemoryStream();
				using (var armor = new ArmoredOutputStream(armored))
					ring.GeneratePublicKeyRing().Encode(armor);
				// The keys are written straight into the store's public folder, so the following
				// Initialize loads them from disk.
				File.WriteAllBytes("10000011/keys/public/" + contact + ".public", armored.ToArray());
			}
			CyvanixKeyStore.Initialize("10000011");
			Assert.NotNull(CyvanixKeyStore.Current.GetPublicKey("10000012"));
			Assert.NotNull(CyvanixKeyStore.Current.GetPublicKey("10000013"));

			// KeysPanelViewModel.ImportKeyPairFromFile deletes a stored secret key with the imported key's ID.
			var store = CyvanixKeyStore.Current;
			long keyId = store.GetPublicKey("10000011").KeyId;
			// The secret key GenerateKeys already stored is added a second time. One
			// DeleteSecretKey must then leave no copy under that ID.
			store.AddSecretKeyToStore(File.ReadAllText("10000011/keys/latest.secret"));
			store.DeleteSecretKey(keyId);
			Assert.False(store.SecretKeyExists(keyId));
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
			// The message was encrypted to 10000005's key, and 10000006's store has no secret key
			// with that ID.
			Assert.False(store.SecretKeyExists(pubKeyData.KeyId));
			// Decrypting with this user's own latest key fails instead of returning text.
			Assert.Throws<CyvanixCryptoException>(() => PgpHelper.DecryptFromArmoredMessage(body, store.MyLatestPrivateKey));
		}
	}
}
