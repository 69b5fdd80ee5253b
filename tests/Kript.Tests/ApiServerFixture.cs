using System;
using System.Diagnostics;
using System.IO;
using Cyvanix.Client.Win;
using Cyvanix.Client.Win.Communication;
using Xunit;

namespace Kript.Tests
{
	/// <summary>
	/// Runs stubs/api_server.py on a free port of 127.0.0.1 for the whole test run and points
	/// Settings.Application.ApiBaseAddress at it; Dispose stops it (SIGTERM, so that it also stops
	/// the VPN servers it started) and removes the temporary directories.
	/// </summary>
	public sealed class ApiServerFixture : IDisposable
	{
		private readonly Process _server;

		public ApiServerFixture()
		{
			// CodeBase, not Location: the runner may run a shadow copy.
			RepoRoot = Path.GetDirectoryName(new Uri(typeof(ApiServerFixture).Assembly.CodeBase).LocalPath);
			while (!File.Exists(Path.Combine(RepoRoot, "stubs", "api_server.py")))
				RepoRoot = Path.GetDirectoryName(RepoRoot) ?? throw new InvalidOperationException("No stubs/api_server.py above the test assembly.");
			TempRoot = Path.Combine(Path.GetTempPath(), "kript-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(TempRoot);

			int port = LocalServer.FreeTcpPort();
			_server = LocalServer.StartPython(string.Format("\"{0}\" --port {1}", Path.Combine(RepoRoot, "stubs", "api_server.py"), port), RepoRoot, port);

			// Settings saves settings.xml in the working directory: keep it out of the build output.
			string previous = Environment.CurrentDirectory;
			Environment.CurrentDirectory = TempRoot;
			Settings.Application.ApiBaseAddress = "http://127.0.0.1:" + port + "/";
			Environment.CurrentDirectory = previous;
		}

		public string RepoRoot { get; private set; }

		public string TempRoot { get; private set; }

		/// <summary>
		/// A fresh working directory under TempRoot (see TestScope).
		/// </summary>
		public TestScope BeginTest()
		{
			return new TestScope(Path.Combine(TempRoot, Guid.NewGuid().ToString("N")));
		}

		/// <summary>
		/// Signs a new user up and logs in as RegisterWindowViewModel does; returns the e-mail.
		/// </summary>
		public string LogInNewUser(string firstName, string lastName, string password)
		{
			string email = Guid.NewGuid().ToString("N") + "@kript.test";
			Assert.True(ApiClient.Instance.SignUp(firstName, lastName, email, password).Succeed);
			var login = ApiClient.Instance.FindUser(email, password);
			Assert.True(login.Succeed, login.message);
			ApiClient.Instance.Auth.ClientId = login.clientId;
			ApiClient.Instance.Auth.SessionKey = login.sessionKey;
			ApiClient.Instance.Auth.Email = email;
			ApiClient.Instance.Auth.Password = password;
			ApiClient.Instance.Auth.CyvanixId = ApiClient.Instance.LoadCyvanixId().data;
			return email;
		}

		public void Dispose()
		{
			if (!_server.HasExited)
			{
				try
				{
					using (var kill = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"kill -TERM " + _server.Id + "\"") { UseShellExecute = false }))
						kill.WaitForExit(5000);
				}
				catch (Exception)
				{
				}
				if (!_server.WaitForExit(10000))
					_server.Kill();
			}
			_server.Dispose();
			try
			{
				Directory.Delete(TempRoot, true);
			}
			catch (IOException)
			{
			}
		}
	}

	[CollectionDefinition(Name)]
	public class ApiServerCollection : ICollectionFixture<ApiServerFixture>
	{
		public const string Name = "API server";
	}
}
