using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Cyvanix.Client.Win;
using Cyvanix.Client.Win.UpdateServices;
using Xunit;

namespace Kript.Tests
{
	/// <summary>
	/// UpdateManager's download part against Python's http.server serving a temporary folder.
	/// </summary>
	public class UpdateTests : IDisposable
	{
		private const string Installer = "Kript-for-Windows-install-2.3.4.5.exe";
		private readonly string _oldDirectory = Environment.CurrentDirectory;
		private readonly string _oldAddress = Settings.Application.UpdateServiceBaseAddress;
		private readonly string _directory = Path.Combine(Path.GetTempPath(), "kript-updates-" + Guid.NewGuid().ToString("N"));
		private readonly string _serverDirectory;
		private readonly byte[] _installer = new byte[300 * 1024];
		private readonly Process _server;
		private readonly string _baseAddress;

		public UpdateTests()
		{
			_serverDirectory = Path.Combine(_directory, "server");
			Directory.CreateDirectory(_serverDirectory);
			Directory.CreateDirectory(Path.Combine(_directory, "work"));
			new Random(7).NextBytes(_installer);
			File.WriteAllBytes(Path.Combine(_serverDirectory, Installer), _installer);
			File.WriteAllText(Path.Combine(_serverDirectory, "Kript-for-Windows-UpdatesInfo.xml"),
				"<?xml version=\"1.0\"?><UpdatesInfo><LatestVersion>2.3.4.5</LatestVersion></UpdatesInfo>");

			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();

			_server = Process.Start(new ProcessStartInfo("python3", "-m http.server --bind 127.0.0.1 " + port)
			{
				WorkingDirectory = _serverDirectory,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			});
			_server.OutputDataReceived += delegate { };
			_server.ErrorDataReceived += delegate { };
			_server.BeginOutputReadLine();
			_server.BeginErrorReadLine();
			try
			{
				WaitForPort(port);
			}
			catch
			{
				_server.Kill();
				_server.Dispose();
				throw;
			}

			// The program's working directory; UpdateManager makes Updates/ in it when it starts.
			Environment.CurrentDirectory = Path.Combine(_directory, "work");
			Directory.CreateDirectory("Updates");
			_baseAddress = "http://127.0.0.1:" + port + "/";
			Settings.Application.UpdateServiceBaseAddress = _baseAddress;
		}

		private static void WaitForPort(int port)
		{
			var deadline = DateTime.UtcNow.AddSeconds(15);
			while (true)
			{
				try
				{
					using (var client = new TcpClient())
					{
						client.Connect(IPAddress.Loopback, port);
						return;
					}
				}
				catch (SocketException)
				{
					if (DateTime.UtcNow > deadline)
						throw new TimeoutException("The update server did not start.");
					Thread.Sleep(100);
				}
			}
		}

		public void Dispose()
		{
			Settings.Application.UpdateServiceBaseAddress = _oldAddress;
			Environment.CurrentDirectory = _oldDirectory;
			if (!_server.HasExited)
			{
				_server.Kill();
				_server.WaitForExit(5000);
			}
			_server.Dispose();
			Directory.Delete(_directory, true);
		}

		[Fact]
		public void LatestVersionIsReadAndItsInstallerDownloaded()
		{
			Assert.Equal(new Version(2, 3, 4, 5), UpdateManager.Instance.GetLatestUpdateVersion());

			int lastProgress = -1;
			using (var completed = new ManualResetEventSlim())
			{
				UpdateManager.Instance.DownloadLatestUpdateAsync(progress => lastProgress = progress, completed.Set);
				Assert.True(completed.Wait(TimeSpan.FromSeconds(30)));
			}

			Assert.Equal(100, lastProgress);
			Assert.Equal(_installer, File.ReadAllBytes(Path.Combine("Updates", Installer)));
			Assert.False(File.Exists(Path.Combine("Updates", Installer + ".tmp")));
		}

		[Fact]
		public void PresentInstallerIsNotFetchedAgainAndAMissingUpdateInfoFails()
		{
			File.WriteAllText(Path.Combine("Updates", Installer), "already here");
			bool completed = false;
			UpdateManager.Instance.DownloadLatestUpdateAsync(null, () => completed = true);
			Assert.True(completed);
			Assert.Equal("already here", File.ReadAllText(Path.Combine("Updates", Installer)));

			Settings.Application.UpdateServiceBaseAddress = _baseAddress + "missing/";
			Assert.Throws<UpdateServicesException>(() => UpdateManager.Instance.GetLatestUpdateVersion());
		}
	}
}
