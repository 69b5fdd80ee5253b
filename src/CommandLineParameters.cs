/*
 * Turns the process arguments into four on/off switches. Each property is true only when its exact
 * flag string appears as a whole argument, and any other argument is ignored.
 */
using System.Linq;

namespace Cyvanix.Client.Win
{
    public class CommandLineParameters
    {
        private readonly string[] _args;

        public bool DisableLogFile { get; set; }

        public bool DisableXmppRequiresVpn { get; set; }

        public bool DisableSingleApplicationInstance { get; set; }

        public bool DisableAutoStartVpn { get; set; }

        private bool GetBoolValue(string key)
        {
            ArgumentChecker.NotWhitespace(ArgumentChecker.NotNull(key));
            // Contains compares whole strings with ordinal, case-sensitive equality, so
            // "--Disable-Log-File" or "--disable-log-file=true" leaves the switch false.
            return _args.Contains(key);
        }

        public CommandLineParameters(string[] args)
        {
            ArgumentChecker.NotNull(args);
            // _args must be set before the GetBoolValue calls below, because they read it.
            _args = args;

            DisableLogFile = GetBoolValue("--disable-log-file");
            DisableXmppRequiresVpn = GetBoolValue("--disable-xmpp-requires-vpn");
            DisableSingleApplicationInstance = GetBoolValue("--disable-single-application-instance");
            DisableAutoStartVpn = GetBoolValue("--disable-auto-start-vpn");
        }
    }
}
