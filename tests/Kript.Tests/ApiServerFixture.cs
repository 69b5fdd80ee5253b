using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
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

			int port = FreeTcpPort();
			var info = new ProcessStartInfo("python3", string.Format("\"{0}\" --port {1}", Path.Combine(RepoRoot, "stubs", "api_server.py"), port))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			_server = Process.Start(info);
			_server.OutputDataReceived += (s, e) => { };
			_server.ErrorDataReceived += (s, e) => { };
			_server.BeginOutputReadLine();
			_server.BeginErrorReadLine();

			var deadline = DateTime.UtcNow.AddSeconds(15);
			while (!Answers(port))
			{
				if (_server.HasExited || DateTime.UtcNow > deadline)
				{
					Dispose();
					throw new InvalidOperationException("stubs/api_server.py did not start on port " + port + ".");
				}
				Thread.Sleep(100);
			}

			// Settings saves settings.xml in the working directory: keep it out of the build output.
			string previous = Environment.CurrentDirectory;
			Environment.CurrentDirectory = TempRoot;
			Settings.Application.ApiBaseAddress = "http://127.0.0.1:" + port + "/";
			Environment.CurrentDirectory = previous;
		}

		public string RepoRoot { get; private set; }

		public string TempRoot { get; private set; }

		/// <summary>
		/// Makes a fresh directory under TempRoot the working directory (the key store, settings and
		/// VpnManager live under it); Dispose restores it and ApiClient.Instance.Auth.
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

		public static int FreeTcpPort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static bool Answers(int port)
		{
			try
			{
				using (var client = new TcpClient())
				{
					client.Connect(IPAddress.Loopback, port);
					return true;
				}
			}
			catch (SocketException)
			{
				return false;
			}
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

	public sealed class TestScope : IDisposable
	{
		private readonly string _previousDirectory = Environment.CurrentDirectory;
		private readonly AuthData _auth = ApiClient.Instance.Auth;
		private readonly string[] _previousAuth;

		public TestScope(string directory)
		{
			_previousAuth = new[] { _auth.ClientId, _auth.SessionKey, _auth.Email, _auth.CyvanixId, _auth.Password };
			Directory.CreateDirectory(directory);
			Environment.CurrentDirectory = WorkingDirectory = directory;
		}

		public string WorkingDirectory { get; private set; }

		public void Dispose()
		{
			Environment.CurrentDirectory = _previousDirectory;
			_auth.ClientId = _previousAuth[0];
			_auth.SessionKey = _previousAuth[1];
			_auth.Email = _previousAuth[2];
			_auth.CyvanixId = _previousAuth[3];
			_auth.Password = _previousAuth[4];
		}
	}

	[CollectionDefinition(Name)]
	public class ApiServerCollection : ICollectionFixture<ApiServerFixture>
	{
		public const string Name = "API server";
	}
}
