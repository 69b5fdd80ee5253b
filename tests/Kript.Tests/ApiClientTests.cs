/*
 * Drives ApiClient through the call sequences the view models use, against the local API server
 * that ApiServerFixture starts once for the whole collection. Each test opens a TestScope in the
 * constructor, disposes it afterwards and writes its key and file artefacts under that scope's
 * directory. Tests needing a session first sign up a user with a unique e-mail, and LogInNewUser
 * fills ApiClient.Instance.Auth so that the later calls act as that user.
 */
using System;
using System.IO;
using System.Text;
using Cyvanix.Client.Win;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Crypto;
using Cyvanix.Client.Win.ViewModels;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Xunit;

namespace Kript.Tests
{
	/// <summary>
	/// ApiClient against stubs/api_server.py, following the calls the view models make.
	/// </summary>
	[Collection(ApiServerCollection.Name)]
	public class ApiClientTests : IDisposable
	{
		private readonly ApiServerFixture _api;
		private readonly TestScope _scope;
		private readonly string _dir;

		public ApiClientTests(ApiServerFixture api)
		{
			_api = api;
			_scope = api.BeginTest();
			_dir = _scope.WorkingDirectory;
		}

		public void Dispose()
		{
			_scope.Dispose();
		}

		[Fact]
		public void SignUpAndLogInGiveTheIdAndRefuseDuplicatesWrongPasswordsAndAnAbsentServer()
		{
			var api = ApiClient.Instance;
			// A unique e-mail keeps the first sign-up from hitting EmailAlreadyInUse on a server
			// that already holds users from other tests.
			string email = Guid.NewGuid().ToString("N") + "@kript.test";

			Assert.True(api.SignUp("Ann", "Lee", email, "pw1").Succeed);
			var login = api.FindUser(email, "pw1");
			Assert.True(login.Succeed, login.message);
			// The session is copied into Auth by hand before LoadCyvanixId, the same steps
			// LogInNewUser performs for the other tests.
			api.Auth.ClientId = login.clientId;
			api.Auth.SessionKey = login.sessionKey;
			Assert.Matches("^[0-9]{8}$", api.LoadCyvanixId().data);

			// The same e-mail is refused on a second sign-up, and the second password, never
			// registered, does not log in.
			Assert.Equal((int)BasicErrors.EmailAlreadyInUse, api.SignUp("Ann", "Lee", email, "pw2").errorCode);
			Assert.False(api.FindUser(email, "pw2").Succeed);

			// The base address is pointed at a port just found free, so the request has nothing to
			// reach; the client returns error code 42666 instead of throwing, and finally restores
			// the address for the tests that follow.
			string address = Settings.Application.ApiBaseAddress;
			try
			{
				Settings.Application.ApiBaseAddress = "http://127.0.0.1:" + LocalServer.FreeTcpPort() + "/";
				Assert.Equal(42666, api.FindUser(email, "pw1").errorCode);
			}
			finally
			{
				Settings.Application.ApiBaseAddress = address;
			}
		}

		[Fact]
		public void PublicKeySavedWithSksSaveReachesTheContactsKeyStore()
		{
			// KeysPanelViewModel: generate the pair under "<id> <e-mail>" and send the public key.
			string email = _api.LogInNewUser("Ann", "Lee", "pw");
			string ownerId = ApiClient.Instance.Auth.CyvanixId;
			string publicFile = Path.Combine(_dir, "latest.public");
			PgpHelper.GenerateKeyForGPG(ownerId + " <" + email + ">", "pw", Path.Combine(_dir, "latest.secret"), publicFile);
			Assert.True(ApiClient.Instance.SksSave(File.ReadAllText(publicFile)).Succeed);

			// ContactInfoViewModel.PublicKey, read by a contact.
			_api.LogInNewUser("Bob", "Ray", "pw2");
			// Now logged in as the second user, the key is fetched by the first user's id.
			byte[] keyBytes = ApiClient.Instance.SksGet(ownerId);
			CyvanixKeyStore.Initialize(ApiClient.Instance.Auth.CyvanixId);
			CyvanixKeyStore.Current.SavePublicKeyToStore(ownerId, Encoding.UTF8.GetString(keyBytes));
			Assert.Equal(PgpHelper.ReadPublicKey(publicFile).KeyId, CyvanixKeyStore.Current.GetPublicKey(ownerId).KeyId);

			// This user saved no key, so SksGet returns an empty array.
			Assert.Empty(ApiClient.Instance.SksGet(ApiClient.Instance.Auth.CyvanixId));
		}

		[Fact]
		public void FileSentEncryptedIsDownloadedAndDecryptedToTheSameBytes()
		{
			string email = _api.LogInNewUser("Ann", "Lee", "pw");
			string id = ApiClient.Instance.Auth.CyvanixId;
			string publicFile = Path.Combine(_dir, "latest.public");
			string secretFile = Path.Combine(_dir, "latest.secret");
			PgpHelper.GenerateKeyForGPG(id + " <" + email + ">", "pw", secretFile, publicFile);
			CyvanixKeyStore.Initialize(id);
			CyvanixKeyStore.Current.AddSecretKeyToStore(File.ReadAllText(secretFile));

			// ChatViewModel.SendFile
			var content = new byte[200000];
			new Random(1).NextBytes(content);
			string fileName = Path.Combine(_dir, "report.pdf");
			File.WriteAllBytes(fileName, content);
			using (Stream encryptedStream = File.OpenWrite(fileName + ".asc"))
				PgpHelper.EncryptFile(encryptedStream, PgpHelper.ReadPublicKey(publicFile), fileName, SymmetricKeyAlgorithmTag.Cast5, true, true);
			string url = ApiClient.Instance.UploadFile(fileName + ".asc");
			// The returned URL ends with the uploaded file's name, and DownloadFile takes it as
			// is.
			Assert.EndsWith("/report.pdf.asc", url);

			// ChatViewModel.DownloadAndDecryptFile
			string saved = Path.Combine(_dir, "saved.pdf");
			ApiClient.Instance.DownloadFile(url, saved + ".asc");
			// The key id read from the encrypted data must match the secret key added to the store
			// above, and GetPrivateKey unlocks it with the passphrase used at generation.
			PgpPublicKeyEncryptedData keyEncData;
			using (Stream encryptedStream = File.OpenRead(saved + ".asc"))
				keyEncData = PgpHelper.GetPgpPublicKeyEncryptedData(encryptedStream);
			Assert.True(CyvanixKeyStore.Current.SecretKeyExists(keyEncData.KeyId));
			PgpPrivateKey privateKey = CyvanixKeyStore.Current.GetPrivateKey(keyEncData.KeyId, "pw");
			using (Stream encryptedStream = File.OpenRead(saved + ".asc"))
				PgpHelper.DecryptFile(encryptedStream, saved, privateKey);
			Assert.Equal(content, File.ReadAllBytes(saved));
		}

		[Fact]
		public void AccountCallsAnswerForTheSignedUpUser()
		{
			var api = ApiClient.Instance;
			string email = _api.LogInNewUser("Ann", "Lee", "pw");
			string id = api.Auth.CyvanixId;

			// The default nickname is the first and last name joined by a space.
			Assert.Equal("Ann Lee", ContactsPanelViewModel.GetDefaultNickNameByCyvanixId(id));
			Assert.True(api.IsExistCyvanixId(id).Succeed);
			Assert.False(api.IsExistCyvanixId("00000000").Succeed);

			string facebookId = DateTime.UtcNow.Ticks.ToString();
			Assert.True(api.SaveFbAccount(facebookId).Succeed);
			Assert.Equal(facebookId, api.LoadFbAccount().data);
			Assert.Equal(id, api.FindClientByFacebookId(facebookId).data.cyvanixId);

			var details = api.LoadClientDetails().data;
			Assert.Equal(new[] { "Ann", "Lee", email }, new[] { details.firstName, details.lastName, details.email });
			var products = api.LoadProducts();
			Assert.True(products.Succeed, products.message);
			// A new user has no products, yet the call still succeeds.
			Assert.Empty(products.data);

			Assert.True(api.UpdatePassword("pw-new").Succeed);
			Assert.False(api.FindUser(email, "pw").Succeed);
			Assert.True(api.FindUser(email, "pw-new").Succeed);

			Assert.Equal("127.0.0.1", api.DefineIp().data.ipAddress);
		}
	}
}
