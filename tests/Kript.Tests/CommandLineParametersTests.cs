/*
 * Checks that CommandLineParameters sets each switch only for its exact lowercase flag. An
 * uppercase spelling, or a flag with "=true" appended, leaves its switch false.
 */
using Cyvanix.Client.Win;
using Xunit;

namespace Kript.Tests
{
	public class CommandLineParametersTests
	{
		[Fact]
		public void EachSwitchIsSetOnlyByItsExactFlag()
		{
			var options = new CommandLineParameters(new[] { "--disable-log-file", "--disable-auto-start-vpn", "--DISABLE-XMPP-REQUIRES-VPN", "--disable-single-application-instance=true" });

			Assert.True(options.DisableLogFile);
			Assert.True(options.DisableAutoStartVpn);
			Assert.False(options.DisableXmppRequiresVpn);
			Assert.False(options.DisableSingleApplicationInstance);
		}
	}
}
