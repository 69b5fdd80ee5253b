/*
 * Tests PluginApiService's operations under a signed-in identity that the constructor writes into
 * Auth. The cases are handing out keys and answering login and credential checks against that
 * identity. Each test runs in its own TestScope, so the generated key files sit in a temporary
 * directory.
 */
using System;
using System.IO;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Crypto;
using Cyvanix.Client.Win.Plugins.PluginsApi;
using Cyvanix.Client.Win.Plugins.PluginsApi.Model;
using Xunit;

namespace Kript.Tests
{
	/// <summary>
	/// The plugin API's operations. Mono's WCF lacks MetadataExporter.PolicyVersion, so
	/// PluginApiServiceHost.Start cannot open here: the service class is called directly.
	/// </summary>
	public class PluginApiTests : IDisposable
	{
		private const string Password = "login-Password-1";
		private readonly TestScope _scope = new TestScope();
		private readonly AuthData _auth = ApiClient.Instance.Auth;

		/// <summary>
		/// These Auth values are what the service compares requests against. No login to a server
		/// takes place.
		/// </summary>
		public PluginApiTests()
		{
			_auth.CyvanixId = "30000001";
			_auth.Email = "owner@example.com";
			_auth.Password = Password;
		}

		public void Dispose()
		{
			_scope.Dispose();
		}

		[Fact]
		public void KeysAreGivenToPluginsAndTheSecretKeyOnlyForTheLoginPassword()
		{
			_scope.GenerateKeys(Password);
			string publicKey = File.ReadAllText("30000001/keys/latest.public");
			string secretKey = File.ReadAllText("30000001/keys/latest.secret");

			var service = new PluginApiService();
			// The store holds only this user's public key, so the list has exactly that one
			// armored key.
			Assert.Equal(new[] { publicKey }, service.GetPublicKeys());
			Assert.Equal(secretKey, service.GetSecretKey(new GetSecretKeyRequest { Password = Password }));
			// The password differs only by letter case and is refused, so the comparison is
			// case-sensitive.
			Assert.Null(service.GetSecretKey(new GetSecretKeyRequest { Password = "LOGIN-PASSWORD-1" }));
			// A request without a password gets null rather than an exception.
			Assert.Null(service.GetSecretKey(new GetSecretKeyRequest()));
		}

		[Fact]
		public void LoginChecksAnswerTrueOnlyForTheSignedInUser()
		{
			var service = new PluginApiService();
			Assert.True(service.IsLogged(new IsLoggedRequest { CyvanixId = "30000001" }));
			Assert.False(service.IsLogged(new IsLoggedRequest { CyvanixId = "30000002" }));
			Assert.False(service.IsLogged(new IsLoggedRequest()));
			// A null request answers false instead of throwing.
			Assert.False(service.IsLogged(null));

			// Both the id and the password must match the signed-in values. A missing password
			// fails like a wrong one.
			Assert.True(service.CheckCredentials(new CheckCredentialsRequest { CyvanixId = "30000001", Password = Password }));
			Assert.False(service.CheckCredentials(new CheckCredentialsRequest { CyvanixId = "30000001", Password = "wrong-password" }));
			Assert.False(service.CheckCredentials(new CheckCredentialsRequest { CyvanixId = "30000002", Password = Password }));
			Assert.False(service.CheckCredentials(new CheckCredentialsRequest { CyvanixId = "30000001" }));
		}
	}
}
