/*
 * Tests UpdateManager's version lookup and downloads against Python's http.server bound to a free
 * loopback port. The server hosts a random 300 KB installer and an updates-info XML in a temporary
 * folder. The constructor sets up the scope's working directory, Updates/, the served files and
 * the server, and only then points Settings.Application.UpdateServiceBaseAddress at it. Dispose
 * restores the address, stops the server and removes the scope.
 */
using System;
using System.Diagnostics;
using System.IO;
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
		/// <summary>
		/// Captured before the constructor changes it, and put back in Dispose.
		/// </summary>
		private readonly string _oldAddress = Settings.Application.UpdateServiceBaseAddress;
		private readonly TestScope _scope = new TestScope();
		private readonly byte[] _installer = new byte[300 * 1024];
		private readonly Process _server;
		private readonly string _baseAddress;

		public UpdateTests()
		{
			// The program's working directory is the scope's; UpdateManager makes Updates/ in it when it starts.
			string serverDirectory = Path.Combine(_scope.WorkingDirectory, "server");
			Directory.CreateDirectory(serverDirectory);
			Directory.CreateDirectory("Updates");
			// A fixed seed gives the same bytes on every run. The downloaded copy is compared to
			// them byte for byte.
			new Random(7).NextBytes(_installer);
			File.WriteAllBytes(Path.Combine(serverDirectory, Installer), _installer);
			File.WriteAllText(Path.Combine(serverDirectory, "Kript-for-Windows-UpdatesInfo.xml"),
				"<?xml version=\"1.0\"?><UpdatesInfo><LatestVersion>2.3.4.5</LatestVersion></UpdatesInfo>");

			int port = LocalServer.FreeTcpPort();
			// StartPython returns only once the port accepts connections, and throws if it does
			// not within 15 seconds.
			_server = LocalServer.StartPython("-m http.server --bind 127.0.0.1 " + port, serverDirectory, port);

			_baseAddress = "http://127.0.0.1:" + port + "/";
			Settings.Application.UpdateServiceBaseAddress = _baseAddress;
		}

		public void Dispose()
		{
			Settings.Application.UpdateServiceBaseAddress = _oldAddress;
			if (!_server.HasExited)
			{
				_server.Kill();
				// Waits up to five seconds for the killed server to exit before disposing it.
				_server.WaitForExit(5000);
			}
			_server.Dispose();
			_scope.Dispose();
		}

		[Fact]
		public void LatestVersionIsReadAndItsInstallerDownloaded()
		{
			Assert.Equal(new Version(2, 3, 4, 5), UpdateManager.Instance.GetLatestUpdateVersion());

			// Starts at -1, so the final check proves the progress callback ran and ended at 100.
			int lastProgress = -1;
			using (var completed = new ManualResetEventSlim())
			{
				UpdateManager.Instance.DownloadLatestUpdateAsync(progress => lastProgress = progress, completed.Set);
				// The download runs asynchronously. completed.Set is its completion callback, and
				// the test allows it 30 seconds.
				Assert.True(completed.Wait(TimeSpan.FromSeconds(30)));
			}

			Assert.Equal(100, lastProgress);
			Assert.Equal(_installer, File.ReadAllBytes(Path.Combine("Updates", Installer)));
			// No partial .tmp file may remain next to the finished installer.
			Assert.False(File.Exists(Path.Combine("Updates", Installer + ".tmp")));
		}

		[Fact]
		public void AFailedDownloadLeavesNoInstaller()
		{
			using (var completed = new ManualResetEventSlim())
			{
				UpdateManager.Instance.DownloadUpdateAsync(new Version(9, 9, 9, 9), null, completed.Set);
				Assert.True(completed.Wait(TimeSpan.FromSeconds(30)));
			}

			Assert.False(File.Exists(Path.Combine("Updates", "Kript-for-Windows-install-9.9.9.9.exe")));
		}

		[Fact]
		public void PresentInstallerIsNotFetchedAgainAndAMissingUpdateInfoFails()
		{
			File.WriteAllText(Path.Combine("Updates", Installer), "already here");
			bool completed = false;
			UpdateManager.Instance.DownloadLatestUpdateAsync(null, () => completed = true);
			// completed is already true with no wait, so with the installer present, completion
			// runs without downloading anything.
			Assert.True(completed);
			Assert.Equal("already here", File.ReadAllText(Path.Combine("Updates", Installer)));

			// The update info is not found under this path, and the lookup reports it as
			// UpdateServicesException.
			Settings.Application.UpdateServiceBaseAddress = _baseAddress + "missing/";
			Assert.Throws<UpdateServicesException>(() => UpdateManager.Instance.GetLatestUpdateVersion());
		}
	}
}
