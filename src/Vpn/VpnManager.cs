using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace Cyvanix.Client.Win.Vpn
{
    /// <summary>
    /// One shared instance is built lazily by Instance. When no OpenVPN folder is found, the
    /// private constructor raises a VpnException inside Helper.TryCatchWrap.
    /// </summary>
    public class VpnManager : IDisposable
    {
        #region Fields

        /// <summary>
        /// This path is relative to the process's current directory. The constructor creates the
        /// folder, and RunScript uses it as the scripts' working directory.
        /// </summary>
        public readonly string VpnScriptsDirectory = "vpn";
        /// <summary>
        /// Both script paths are relative and lie inside VpnScriptsDirectory.
        /// GenerateDnsLeakScripts writes them, and DnsLeakFix and DnsLeakRestore run them only when
        /// the file exists.
        /// </summary>
        public readonly string DnsLeakFixScriptFile = "vpn/dns-leak-fix.bat";
        public readonly string DnsLeakRestoreScriptFile = "vpn/dns-leak-restore.bat";

        /// <summary>
        /// The folders are checked in this order and the first one that exists wins, so a copy
        /// under the current directory takes precedence over any installed copy.
        /// </summary>
        private readonly string[] _possibleOpenVpnLocations = new[]
        {
            Path.Combine(Environment.CurrentDirectory, "OpenVPN"),
            @"C:\Program Files\CYVANIX SERVICE\Kript\OpenVPN",
            @"C:\Program Files (x86)\CYVANIX SERVICE\Kript\OpenVPN",
            @"C:\Program Files\OpenVPN",
            @"C:\Program Files (x86)\OpenVPN"
        };

        #endregion Fields

        #region Singleton stuff

        /// <summary>
        /// The volatile field and the lock in Instance give double-checked creation, so the
        /// constructor runs only once even when several threads race on the first access.
        /// </summary>
        private static volatile VpnManager _instance;
        private static volatile object _classSyncRoot = new Object();

        /// <summary>
        /// This stays null when none of the candidate folders exists. OpenVpnConfigDir and
        /// OpenVpnExe build their paths from it.
        /// </summary>
        private readonly string _openVpnApplicationLocation;
        
        /// <summary>
        /// Constructor.
        /// </summary>
        private VpnManager()
        {
            // FirstOrDefault calls Directory.Exists on the folders in order and stops at the first
            // one that exists.
            _openVpnApplicationLocation = _possibleOpenVpnLocations
                .FirstOrDefault(l => Directory.Exists(l));

            Helper.TryCatchWrap<VpnException>(() =>
            {
                // The throw skips the next line, so the scripts folder is created only when an
                // OpenVPN location was found.
                if (_openVpnApplicationLocation == null)
                    throw new VpnException("The OpenVPN application was not found in its expected place.");

                // CreateDirectory does nothing when the folder already exists, so building the
                // instance again is harmless.
                Directory.CreateDirectory(VpnScriptsDirectory);
            });
        }

        /// <summary>
        /// Asks WMI for adapters run by the tap0901 service and returns the MACAddress of the first
        /// match. The result stays "N/A" when no adapter matches.
        /// </summary>
        public string GetTapAdapterMacAddress()
        {
            string res = "N/A";
            Helper.TryCatchLog(() =>
            {
                var searcher = new ManagementObjectSearcher(
                    "Select MACAddress from Win32_NetworkAdapter WHERE ServiceName='tap0901'");

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    res = queryObj["MACAddress"] as string;
                    // This return leaves only the lambda, which ends the loop after the first
                    // adapter; the method then returns res.
                    return;
                }
            });

            return res;
        }

        /// <summary>
        /// Makes two WMI lookups: first the TAP adapter's InterfaceIndex, then that interface's
        /// configuration. The configuration's IPAddress property is a string array, and its first
        /// entry is returned.
        /// </summary>
        public string GetTapAdapterIpAddress()
        {
            string res = "N/A";
            Helper.TryCatchLog(() =>
            {
                var searcher = new ManagementObjectSearcher(
                    "Select InterfaceIndex from Win32_NetworkAdapter WHERE ServiceName='tap0901'");

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // The index is pasted into the WQL text; for example, index 12 gives "...
                    // WHERE InterfaceIndex=12".
                    var configSearcher = new ManagementObjectSearcher(
                        "Select IPAddress From Win32_NetworkAdapterConfiguration WHERE InterfaceIndex=" +
                        queryObj["InterfaceIndex"]);

                     foreach (ManagementObject configQueryObj in configSearcher.Get())
	                {
		                // If IPAddress is null or empty, this line throws before the assignment,
		                // so res keeps its earlier value.
		                res = ((string[])configQueryObj["IPAddress"]).First();
                        return;
	                 }
	
                }
            });

            return res;
        }

        /// <summary>
        /// Builds the fix and restore scripts together from one WMI snapshot. Each script is
        /// rewritten from scratch on every call, so the restore script reflects the DNS settings at
        /// the time of the last call.
        /// </summary>
        public void GenerateDnsLeakScripts()
        {
            var callingFrame = Logger.GetStackFrame(1);
            Helper.TryCatchWrap<VpnException>(() =>
                {
                    Logger.Log(callingFrame, "Generating DNS leak fix scripts");

                    StringBuilder fixScript = new StringBuilder();
                    StringBuilder restoreScript = new StringBuilder();

                    // Only adapters whose Manufacturer is set and is not 'Microsoft' are
                    // considered.
                    var networkAdapterSearcher = new ManagementObjectSearcher(
                                            "Select * from Win32_NetworkAdapter WHERE Manufacturer IS NOT NULL AND Manufacturer!='Microsoft'").Get();
                    // The configuration results are fetched once and scanned again for each
                    // adapter in the loop below.
                    var networkAdapterConfigurationSearcher = new ManagementObjectSearcher(
                                            "Select * from Win32_NetworkAdapterConfiguration").Get();

                    // In these templates, {0} is the adapter's NetConnectionID, quoted so that
                    // names with spaces still parse, and {1} is a DNS server address.
                    string dhcpReset = @"netsh interface ip set dns ""{0}"" dhcp";
                    string dnsServerSet = @"netsh interface ip set dns ""{0}"" static {1} both";
                    string dnsServerAdd = @"netsh interface ip add dns ""{0}"" {1}";
                    string flushDns = @"ipconfig /flushdns";
                    // Both scripts start and end with ipconfig /flushdns, so cached lookups are
                    // dropped around the change.
                    fixScript.AppendLine(flushDns);
                    restoreScript.AppendLine(flushDns);

                    foreach (ManagementObject netQueryObj in networkAdapterSearcher)
                    {
                        // The TAP adapter itself is skipped, so its DNS is written into neither
                        // script.
                        if (!"tap0901".Equals(netQueryObj["ServiceName"] as string,
                            StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Adapters and configurations are matched on Index, a property both
                            // WMI classes carry. An adapter with no matching configuration adds no
                            // lines.
                            var configurationManagementObject = networkAdapterConfigurationSearcher
                                    .Cast<ManagementObject>()
                                    .FirstOrDefault(c => (UInt32)c["Index"] == (UInt32)netQueryObj["Index"]);

                            if (configurationManagementObject != null)
                            {
                                string interfaceId = (string)netQueryObj["NetConnectionID"];
                                var dnsServers = (string[])configurationManagementObject["DNSServerSearchOrder"];
                                bool dhcpEnabled = (bool)configurationManagementObject["DHCPEnabled"];

                                // The fix script gives every matched adapter the same single
                                // static server, whatever it used before.
                                fixScript.AppendLine(string.Format(dnsServerSet, interfaceId, "8.8.8.8"));

                                if (dhcpEnabled || dnsServers == null || dnsServers.Length == 0)
                                {
                                    restoreScript.AppendLine(string.Format(dhcpReset, interfaceId));
                                }
                                else
                                {
                                    restoreScript.AppendLine(string.Format(dnsServerSet, interfaceId, dnsServers[0]));
                                    for (int i = 1; i < dnsServers.Length; i++)
                                    {
                                        restoreScript.AppendLine(string.Format(dnsServerAdd, interfaceId, dnsServers[i]));
                                    }
                                }
                            }
                        }
                    }

                    fixScript.AppendLine(flushDns);
                    restoreScript.AppendLine(flushDns);

                    // Writes the scripts in code page cp866 rather than the UTF-8 default of
                    // WriteAllText, and overwrites any existing file.
                    File.WriteAllText(DnsLeakFixScriptFile, fixScript.ToString(), Encoding.GetEncoding("cp866"));
                    File.WriteAllText(DnsLeakRestoreScriptFile, restoreScript.ToString(), Encoding.GetEncoding("cp866"));

                    Logger.Log(callingFrame, "Generated   DNS leak fix scripts");
                });
        }

        /// <summary>
        /// Runs a script given as a path relative to the current directory, with no window, and
        /// blocks until it exits.
        /// </summary>
        private void RunScript(string fileName)
        {
            Helper.TryCatchWrap<VpnException>(() =>
                {
                    var p = new Process();
                    // The script runs with the vpn folder as its working directory. Because
                    // fileName already contains "vpn/", it is joined to the current directory
                    // alone.
                    p.StartInfo.WorkingDirectory = Path.Combine(Environment.CurrentDirectory, VpnScriptsDirectory);
                    p.StartInfo.FileName = Path.Combine(Environment.CurrentDirectory, fileName);
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.Verb = "runas";

                    p.Start();
                    // Waiting here makes DnsLeakFix and DnsLeakRestore return only after the
                    // script's netsh commands have finished.
                    p.WaitForExit();
                });
        }

        /// <summary>
        /// Runs the fix script only if GenerateDnsLeakScripts has written it; otherwise it only
        /// logs.
        /// </summary>
        public void DnsLeakFix()
        {
            var callingFrame = Logger.GetStackFrame(1);
            Helper.TryCatchWrap<VpnException>(() =>
                {
                    if (File.Exists(DnsLeakFixScriptFile))
                    {
                        RunScript(DnsLeakFixScriptFile);

                        Logger.Log(callingFrame, "DNS leak fixed.");
                    }
                    else
                    {
                        Logger.Log(callingFrame, "DNS leak fix script is absent.");
                    }
                });
        }

        /// <summary>
        /// StopOpenVpn also calls this, so a missing restore script there results only in a log
        /// line.
        /// </summary>
        public void DnsLeakRestore()
        {
            var callingFrame = Logger.GetStackFrame(1);
            Helper.TryCatchWrap<VpnException>(() =>
                {
                    if (File.Exists(DnsLeakRestoreScriptFile))
                    {
                        RunScript(DnsLeakRestoreScriptFile);

                        Logger.Log(callingFrame, "DNS leak restored.");
                    }
                    else
                    {
                        Logger.Log(callingFrame, "DNS leak restore script is absent.");
                    }
                });
        }

        /// <summary>
        /// Matches by process name "openvpn", so it also ends processes this instance did not
        /// start. Each kill has its own wrapper inside the loop, separate from the one around the
        /// lookup.
        /// </summary>
        private void KillAllOpenVpnProcesses()
        {
            Helper.TryCatchLog(() =>
            {
                Process[] processesToEnd = Process.GetProcessesByName("openvpn");
                foreach (Process p in processesToEnd)
                {
                    Helper.TryCatchLog(() =>
                    {
                        Logger.Log("Attempting to kill OpenVPN process pid={0}", p.Id);
                        p.Kill();
                        Logger.Log("Killed OpenVPN process pid={0}", p.Id);
                    });
                }
            });
        }

        /// <summary>
        /// Sends the command as ASCII with a trailing newline, which ends a command line on the
        /// management interface. The stream is null until StartOpenVpn assigns it.
        /// </summary>
        private void SendOpenVpnCommand(string commandText)
        {
            Helper.TryCatchIgnore(() =>
            {
                byte[] data = Encoding.ASCII.GetBytes(commandText + "\n");
                _openVpnManagementStream.Write(data, 0, data.Length);
            });
        }

        /// <summary>
        /// Makes one Read of up to 16 KiB. It returns whatever that single call received, or null
        /// when Read reports zero bytes.
        /// </summary>
        private string ReadOpenVpnOutput()
        {
            string res = null;
            Helper.TryCatchIgnore(() =>
            {
                byte[] data = new byte[1024 * 16];
                int bytesRead = _openVpnManagementStream.Read(data, 0, data.Length);
                if (bytesRead > 0)
                    res = Encoding.ASCII.GetString(data, 0, bytesRead);
            });
            return res;
        }


        /// <summary>
        /// Locking keeps one caller's command and the read of its reply from mixing with another
        /// caller's on the shared stream.
        /// </summary>
        private readonly object _runCommandSync = new object();

        private string RunCommand(string command)
        {
            lock (_runCommandSync)
            {
                string res = null;
                Helper.TryCatchIgnore(() =>
                {
                    SendOpenVpnCommand(command);
                    res = ReadOpenVpnOutput();
                });

                return res;
            }
        }

        /// <summary>
        /// Sends "state" and maps the second comma-separated field of the reply. For example,
        /// "&lt;time&gt;,CONNECTED,SUCCESS,..." splits so that element 1 is "CONNECTED", which
        /// gives Connected. A name not listed, or any failure before the switch, leaves
        /// Disconnected.
        /// </summary>
        public VpnConnectionState GetConnectionState()
        {
            VpnConnectionState res = VpnConnectionState.Disconnected;
            Helper.TryCatchIgnore(() =>
            {
                string resString = RunCommand("state");
                string state = resString.Split(new[] { ',' })[1];
                switch (state)
                {
                    case "CONNECTING":
                        res = VpnConnectionState.Connecting;
                        break;
                    case "TCP_CONNECT":
                        res = VpnConnectionState.TcpConnect;
                        break;
                    case "WAIT":
                        res = VpnConnectionState.Wait;
                        break;
                    case "GET_CONFIG":
                        res = VpnConnectionState.GetConfig;
                        break;
                    case "ASSIGN_IP":
                        res = VpnConnectionState.AssignIp;
                        break;
                    case "ADD_ROUTES":
                        res = VpnConnectionState.AddRoutes;
                        break;
                    case "CONNECTED":
                        res = VpnConnectionState.Connected;
                        break;
                    case "RECONNECTING":
                        res = VpnConnectionState.Reconnecting;
                        break;
                }
            });

            return res;
        }

        /// <summary>
        /// Traces a reply such as "SUCCESS: nclients=1,bytesin=1234,bytesout=5678\r\n". The bytesin
        /// text runs from after "bytesin=" up to the next comma, giving 1234. The bytesout text
        /// runs to the end of the reply, and TrimEnd removes "\r\n", giving 5678. A reply that does
        /// not start with SUCCESS returns null.
        /// </summary>
        public LoadStatsData GetLoadStatsData()
        {
            LoadStatsData res = null;
            Helper.TryCatchIgnore(() =>
            {
                LoadStatsData stats = new LoadStatsData();
                string resString = RunCommand("load-stats");
                if (!resString.StartsWith("SUCCESS"))
                    return;
                string startsWith = "bytesin=";
                int startIndex = resString.IndexOf(startsWith) + startsWith.Length;
                int endIndex = resString.IndexOf(',', startIndex);
                string length = resString.Substring(startIndex, endIndex - startIndex);
                stats.BytesIn = Int64.Parse(length);

                startsWith = "bytesout=";
                startIndex = resString.IndexOf(startsWith) + startsWith.Length;
                string value = resString.Substring(startIndex).TrimEnd();
                stats.BytesOut = Int64.Parse(value);
                res = stats;
            });
            return res;
        }

        /// <summary>
        /// Writes and reads the stream directly, without RunCommand's lock. "state on" asks OpenVPN
        /// to push state changes as they happen, so later reads may mix those notices with the
        /// replies.
        /// </summary>
        internal void TestScenario()
        {
            SendOpenVpnCommand("state on");
            Logger.Log(ReadOpenVpnOutput());

            SendOpenVpnCommand("state");
            Logger.Log(ReadOpenVpnOutput());

            SendOpenVpnCommand("state");
            Logger.Log(ReadOpenVpnOutput());

            SendOpenVpnCommand("state");
            Logger.Log(ReadOpenVpnOutput());

            SendOpenVpnCommand("pid");
            Logger.Log(ReadOpenVpnOutput());

            SendOpenVpnCommand("version");
            Logger.Log(ReadOpenVpnOutput());
        }

        /// <summary>
        /// This is null when no install folder was found, and both derived paths below build on it.
        /// </summary>
        private string OpenVpnApplicationLocation { get { return _openVpnApplicationLocation; } }

        public string OpenVpnConfigDir
        {
            get { return Path.Combine(OpenVpnApplicationLocation, "config"); }
        }

        public string OpenVpnExe
        {
            get { return Path.Combine(OpenVpnApplicationLocation, "bin\\openvpn.exe"); }
        }

        /// <summary>
        /// Chooses a config, stops any earlier run, starts openvpn.exe with the management options,
        /// waits, connects, marks the run as started and then consumes the greeting. The steps run
        /// in this order because the connection needs the process listening first.
        /// </summary>
        public void StartOpenVpn()
        {
            Helper.TryCatchLog(() =>
            {
                // First throws when the folder holds no .ovpn file. Only the file name is passed,
                // because the working directory is set to the config folder.
                string configurationFileName = Path.GetFileName(Directory.GetFiles(OpenVpnConfigDir, "*.ovpn").First());

                // StopOpenVpn also kills leftover openvpn processes and runs the DNS restore
                // script before the new process starts.
                StopOpenVpn();
                _openVpnProcess = new Process();
                _openVpnProcess.StartInfo.WorkingDirectory = OpenVpnConfigDir;
                _openVpnProcess.StartInfo.FileName = OpenVpnExe;
                // OpenVPN listens for management connections on the address and port given here,
                // the same pair that is connected to below.
                _openVpnProcess.StartInfo.Arguments = string.Format("--management 127.0.0.1 7505 --config \"{0}\"", configurationFileName);
                _openVpnProcess.StartInfo.UseShellExecute = false;
                _openVpnProcess.StartInfo.CreateNoWindow = true;
                _openVpnProcess.StartInfo.Verb = "runas";
                _openVpnProcess.Start();

                // This is a fixed one-second pause before connecting to the port; no retry
                // follows.
                Thread.Sleep(1000);

                _openVpnTcpClient = new TcpClient();
                _openVpnTcpClient.Connect("127.0.0.1", 7505);
                _openVpnManagementStream = _openVpnTcpClient.GetStream();
                // The flag is set only after the connection succeeds, so Dispose tears down only a
                // start that reached this point.
                _openVpnStarted = true;

                // Reads the text the interface sends on connect, so the next command's read gets
                // its own reply and not this greeting.
                string connectionInitialization = ReadOpenVpnOutput();
                Logger.Log(string.Format("The OpenVPN management interface initialized:\n{0}", connectionInitialization));
            });
        }

        /// <summary>
        /// The flag is cleared first, then the process, stream and client are each closed in
        /// separate wrappers. The fields keep their objects afterward.
        /// </summary>
        public void StopOpenVpn()
        {
            _openVpnStarted = false;
            var callingFrame = Logger.GetStackFrame(1);
            if (_openVpnProcess != null)
                Helper.TryCatchLog(_openVpnProcess.Kill, callingFrame);

            if (_openVpnManagementStream != null)
                Helper.TryCatchLog(_openVpnManagementStream.Close, callingFrame);

            if (_openVpnTcpClient != null)
                Helper.TryCatchLog(_openVpnTcpClient.Close, callingFrame);

            // After the tracked process, every remaining openvpn process is killed, and then the
            // DNS settings are restored.
            KillAllOpenVpnProcesses();
            DnsLeakRestore();
        }

        /// <summary>
        /// Deletes every file in the config folder, including the .ovpn files, so a later
        /// StartOpenVpn needs a new config file.
        /// </summary>
        public void CleanConfigDirectory()
        {
            Helper.TryCatchLog(() =>
            {
                DirectoryInfo configurationDirectory = new DirectoryInfo(OpenVpnConfigDir);
                foreach (var file in configurationDirectory.GetFiles())
                    Helper.TryCatchLog(file.Delete);
            });
        }

        /// <summary>
        /// Tears down and cleans the config folder only if a start succeeded. SuppressFinalize
        /// stops the finalizer from calling Dispose again.
        /// </summary>
        public void Dispose()
        {
            if (_openVpnStarted)
            {
                StopOpenVpn();
                CleanConfigDirectory();
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This path runs Dispose only when Dispose was not called explicitly beforehand.
        /// </summary>
        ~VpnManager()
        {
            Dispose();
        }

        #endregion Public methods

        #region Singelton access

        /// <summary>
        /// The second null check inside the lock stops two threads that both saw null from each
        /// creating an instance.
        /// </summary>
        public static VpnManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_classSyncRoot)
                        if (_instance == null) _instance = new VpnManager();
                }
                return _instance;
            }
        }

        #endregion Singelton access

        #region Private data

        /// <summary>
        /// An OpenVpn process.
        /// </summary>
        private Process _openVpnProcess;

        /// <summary>
        /// TCP client for connecting to OpenVpn management interface.
        /// </summary>
        private TcpClient _openVpnTcpClient;

        /// <summary>
        /// Network stream to interact with OpenVpn management interface.
        /// </summary>
        private NetworkStream _openVpnManagementStream;

        /// <summary>
        /// Whether OpenVpn was started (management interface initialized).
        /// </summary>
        private bool _openVpnStarted;
        #endregion Private data
    }
}
