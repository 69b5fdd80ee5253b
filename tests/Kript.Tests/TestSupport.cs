using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Crypto;

namespace Kript.Tests
{
	/// <summary>
	/// A fresh temporary working directory (the key store, history, settings and VpnManager live
	/// under it); Dispose restores the working directory and ApiClient.Instance.Auth, and deletes it.
	/// </summary>
	public sealed class TestScope : IDisposable
	{
		private readonly string _previousDirectory = Environment.CurrentDirectory;
		private readonly AuthData _auth = ApiClient.Instance.Auth;
		private readonly string[] _previousAuth;

		public TestScope()
			: this(Path.Combine(Path.GetTempPath(), "kript-" + Guid.NewGuid().ToString("N")))
		{
		}

		public TestScope(string directory)
		{
			_previousAuth = new[] { _auth.ClientId, _auth.SessionKey, _auth.Email, _auth.CyvanixId, _auth.Password };
			Directory.CreateDirectory(directory);
			Environment.CurrentDirectory = WorkingDirectory = directory;
		}

		public string WorkingDirectory { get; private set; }

		/// <summary>
		/// KeysPanelViewModel's constructor and GenerateKeys (without the upload to the key server).
		/// </summary>
		public void GenerateKeys(string password)
		{
			CyvanixKeyStore.Initialize(_auth.CyvanixId);
			string publicKeyFileName = _auth.CyvanixId + "/keys/latest.public";
			string secretKeyFileName = _auth.CyvanixId + "/keys/latest.secret";
			PgpHelper.GenerateKeyForGPG(string.Format("{0} <{1}>", _auth.CyvanixId, _auth.Email),
			                            password, secretKeyFileName, publicKeyFileName);
			CyvanixKeyStore.Current.SavePublicKeyToStore(_auth.CyvanixId, File.ReadAllText(publicKeyFileName));
			CyvanixKeyStore.Current.AddSecretKeyToStore(File.ReadAllText(secretKeyFileName));
			CyvanixKeyStore.Initialize(_auth.CyvanixId);
		}

		public void Dispose()
		{
			Environment.CurrentDirectory = _previousDirectory;
			_auth.ClientId = _previousAuth[0];
			_auth.SessionKey = _previousAuth[1];
			_auth.Email = _previousAuth[2];
			_auth.CyvanixId = _previousAuth[3];
			_auth.Password = _previousAuth[4];
			try
			{
				Directory.Delete(WorkingDirectory, true);
			}
			catch (IOException)
			{
			}
		}
	}

	/// <summary>
	/// Python servers on free ports of 127.0.0.1 (the web API stand-in, the update server).
	/// </summary>
	public static class LocalServer
	{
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

		/// <summary>
		/// Starts python3 with the arguments and waits up to 15 seconds for the port to answer;
		/// a server that does not is killed.
		/// </summary>
		public static Process StartPython(string arguments, string workingDirectory, int port)
		{
			var server = Process.Start(new ProcessStartInfo("python3", arguments)
			{
				WorkingDirectory = workingDirectory,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			});
			server.OutputDataReceived += delegate { };
			server.ErrorDataReceived += delegate { };
			server.BeginOutputReadLine();
			server.BeginErrorReadLine();

			var deadline = DateTime.UtcNow.AddSeconds(15);
			while (!Answers(port))
			{
				if (server.HasExited || DateTime.UtcNow > deadline)
				{
					if (!server.HasExited)
						server.Kill();
					server.Dispose();
					throw new InvalidOperationException("python3 " + arguments + " did not answer on port " + port + ".");
				}
				Thread.Sleep(100);
			}

			return server;
		}
	}
}
