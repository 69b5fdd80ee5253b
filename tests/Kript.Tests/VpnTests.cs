/*
 * Runs the Servers panel's Reconnect steps end to end against the VPN servers of the shared API
 * fixture. The constructor lays out OpenVPN/bin and OpenVPN/config under the scope's working
 * directory and copies in the openvpn.exe from the repository's stubs. The test takes the first
 * server from VpnList and unzips its keys into the config folder. It then starts OpenVPN, polls
 * until the state is Connected and traffic is counted both ways, and stops it in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Cyvanix.Client.Win;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Vpn;
using Xunit;

namespace Kript.Tests
{
	/// <summary>
	/// The Servers panel's Reconnect with Debian's openvpn (stubs/OpenVPN/bin/openvpn.exe) and the
	/// VPN servers that stubs/api_server.py starts.
	/// </summary>
	[Collection(ApiServerCollection.Name)]
	public class VpnTests : IDisposable
	{
		private readonly ApiServerFixture _api;
		private readonly TestScope _scope;
		private readonly string _dir;

		public VpnTests(ApiServerFixture api)
		{
			_api = api;
			_scope = api.BeginTest();
			_dir = _scope.WorkingDirectory;
			// VpnManager finds OpenVPN under the working directory, as beside the installed program.
			Directory.CreateDirectory(Path.Combine(_dir, "OpenVPN", "bin"));
			Directory.CreateDirectory(Path.Combine(_dir, "OpenVPN", "config"));
			File.Copy(Path.Combine(api.RepoRoot, "stubs", "OpenVPN", "bin", "openvpn.exe"), Path.Combine(_dir, "OpenVPN", "bin", "openvpn.exe"));
		}

		public void Dispose()
		{
			_scope.Dispose();
		}

		[Fact]
		public void ReconnectReachesConnectedCountsTrafficAndStopDisconnects()
		{
			_api.LogInNewUser("Ann", "Lee", "pw");
			var vpn = VpnManager.Instance;
			Assert.Equal(Path.Combine(_dir, "OpenVPN", "config"), vpn.OpenVpnConfigDir);

			// ServersPanelViewModel: the list comes from VpnList; Reconnect empties the config folder
			// and loads the keys of the selected server.
			var servers = ApiClient.Instance.VpnList();
			// On failure, the server's message becomes the assertion text.
			Assert.True(servers.Succeed, servers.message);
			var server = servers.data.First();
			// The config folder is emptied first, so only the selected server's files are there.
			foreach (var file in Directory.GetFiles(vpn.OpenVpnConfigDir))
				File.Delete(file);
			Helper.ExtractZip(ApiClient.Instance.LoadKeys(server.srvId), vpn.OpenVpnConfigDir);
			// Single throws unless exactly one "remote" line exists. The port is the part of
			// hostname after the colon.
			string remote = File.ReadAllLines(Path.Combine(vpn.OpenVpnConfigDir, "client.ovpn")).Single(l => l.StartsWith("remote "));
			Assert.Equal("remote " + server.serverIp + " " + server.hostname.Split(':')[1], remote);
			// The finally block stops OpenVPN even when an assertion fails, so no process outlives
			// the test.
			try
			{
				vpn.StartOpenVpn();
				Assert.True(WaitFor(() => vpn.GetConnectionState() == VpnConnectionState.Connected), "OpenVPN did not reach CONNECTED.");
				LoadStatsData stats = null;
				// stats is assigned inside the condition, so the check can require both counters
				// above zero.
				Assert.True(WaitFor(() => (stats = vpn.GetLoadStatsData()) != null && stats.BytesIn > 0 && stats.BytesOut > 0), "load-stats counted no traffic.");
			}
			finally
			{
				vpn.StopOpenVpn();
			}
			Assert.Equal(VpnConnectionState.Disconnected, vpn.GetConnectionState());
			// The port is polled because it may stay open briefly after Stop.
			Assert.True(WaitFor(() => !LocalServer.Answers(7505)), "OpenVPN still listens on its management port.");
		}

		/// <summary>
		/// Checks the condition every half second and gives up once 30 seconds have passed.
		/// </summary>
		private static bool WaitFor(Func<bool> condition)
		{
			var watch = Stopwatch.StartNew();
			while (!condition())
			{
				if (watch.Elapsed > TimeSpan.FromSeconds(30))
					return false;
				Thread.Sleep(500);
			}
			return true;
		}
	}
}
