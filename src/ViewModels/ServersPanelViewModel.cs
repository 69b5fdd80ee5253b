/*
 * Lists VPN servers, downloads keys for the chosen server, starts the OpenVPN tunnel and tracks
 * its state and traffic. The constructor loads the server list on a task and then may call
 * Reconnect. It also generates the DNS leak scripts and subscribes the connect and disconnect
 * handlers before starting a background polling thread. Each poll writes ConnectionState, whose
 * setter raises VpnConnected or VpnDisconnected only when the state actually changes. Those
 * handlers then run their follow-up work on new tasks: the DNS leak fix or restore, an IP refresh,
 * and an XMPP restart. Several properties are therefore written from worker threads while the UI
 * reads them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using agsXMPP;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Communication.Responses;
using Cyvanix.Client.Win.Sounds;
using Cyvanix.Client.Win.Vpn;
using Cyvanix.Client.Win.Xmpp;

namespace Cyvanix.Client.Win.ViewModels
{
    public class ServersPanelViewModel : BasePanelViewModel
    {
        /// <summary>
        /// Volatile because the reconnect task writes it while bindings read it from the UI thread.
        /// </summary>
        private volatile bool _reconnectInProgress;
        /// <summary>
        /// Written by the monitor thread on every poll, so it is volatile like the reconnect flag.
        /// </summary>
        private volatile VpnConnectionState _connectionState;
        private string _internalIP;
        private RelayCommand _reconnectCommand;
        /// <summary>
        /// Pause between polls; the constructor sets it to 2500, so state and traffic refresh about
        /// every 2.5 seconds.
        /// </summary>
        private int _connectionStateCheckIntervalMilliseconds;
        private string _trafficInString;
        private string _trafficOutString;
        /// <summary>
        /// Holds anonymous objects with Name and Id; the first entry is always "Random server" with
        /// an empty Id.
        /// </summary>
        private List<object> _servers;
        /// <summary>
        /// An empty or whitespace value means no specific server, which Reconnect turns into a null
        /// id.
        /// </summary>
        private string _selectedServerId;

        public bool ReconnectInProgress
        {
            get { return _reconnectInProgress; }
            set
            {
                _reconnectInProgress = value;
                OnPropertyChanged(() => ReconnectInProgress);
            }
        }

        public VpnConnectionState ConnectionState
        {
            get { return _connectionState; }
            set
            {
                // Events fire only on transitions: two polls in a row returning Connected raise
                // VpnConnected once. States other than Connected and Disconnected raise only the
                // property change.
                if (_connectionState != value)
                {
                    _connectionState = value;

                    // If we became connected, update the DNS Leak settings.
                    if (_connectionState == VpnConnectionState.Connected)
                        OnVpnConnected();

                    if (_connectionState == VpnConnectionState.Disconnected)
                        OnVpnDisconnected();

                    OnPropertyChanged(() => ConnectionState);
                }
            }
        }

        public string AdapterMacAddress
        {
            // Not cached: each read queries the VPN manager again, and no change notification is
            // ever raised for it.
            get { return VpnManager.Instance.GetTapAdapterMacAddress(); }
        }

        public string InternalIP
        {
            get { return _internalIP; }
            set
            {
                _internalIP = value;
                OnPropertyChanged(() => InternalIP);
            }
        }

        public RelayCommand ReconnectCommand
        {
            get { return _reconnectCommand ?? (_reconnectCommand = new RelayCommand(Reconnect)); }
        }

        private void Reconnect()
        {
            // Runs on a pool thread so the UI stays responsive; the flag below is therefore set
            // off the UI thread.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    ReconnectInProgress = true;

                    // Delete all files form VPN folder
                    var files = Directory.GetFiles(VpnManager.Instance.OpenVpnConfigDir);
                    // Each delete is logged and swallowed on its own, so one locked file does not
                    // stop the others from being removed.
                    foreach (var file in files)
                        Helper.TryCatchLog(() => File.Delete(file));

                    // Retrieve keys
                    string serverId = null;
                    // A whitespace-only id is treated like an empty one and becomes null.
                    if (!string.IsNullOrWhiteSpace(SelectedServerId))
                        serverId = SelectedServerId;

                    // The keys arrive as zip content and are unpacked into the folder that was
                    // just emptied, so OpenVPN starts with only the new files.
                    var zipContent = ApiClient.Instance.LoadKeys(serverId);
                    Helper.ExtractZip(zipContent, VpnManager.Instance.OpenVpnConfigDir);

                    // Start the openvpn connection
                    VpnManager.Instance.StartOpenVpn();
                }
                catch (Exception ex)
                {
                    // A failure in any step is logged here, and the flag is still cleared by the
                    // finally block.
                    Logger.Log(ex);
                }
                finally
                {
                    // Keeps ReconnectInProgress true for 30 seconds after every attempt, whether
                    // it succeeded or failed.
                    Thread.Sleep(30000); // 30 seconds
                    ReconnectInProgress = false;
                }
            });
        }

        public event EventHandler VpnConnected;

        protected virtual void OnVpnConnected()
        {
            // Copying the delegate to a local first means an unsubscribe on another thread between
            // the null check and the call cannot cause a null call.
            EventHandler handler = VpnConnected;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler VpnDisconnected;

        protected virtual void OnVpnDisconnected()
        {
            EventHandler handler = VpnDisconnected;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void SetUpConnectionStateMonitor()
        {
            // Loops for the life of the process; IsBackground lets the app exit without waiting
            // for this thread.
            var th = new Thread(() =>
            {
                while (true)
                {
                    // Each step swallows its own exceptions, so a failed state read neither skips
                    // the traffic update nor ends the loop.
                    Helper.TryCatchIgnore(() => ConnectionState = VpnManager.Instance.GetConnectionState());
                    Helper.TryCatchIgnore(() =>
                    {
                        var loadStatsData = VpnManager.Instance.GetLoadStatsData();

                        // When no stats come back, the previous traffic strings stay on screen.
                        if (loadStatsData != null)
                        {
                            TrafficInString = Helper.GetNiceSizeString(loadStatsData.BytesIn);
                            TrafficOutString = Helper.GetNiceSizeString(loadStatsData.BytesOut);
                        }
                    });
                    Thread.Sleep(_connectionStateCheckIntervalMilliseconds);
                }
            }) { IsBackground = true };

            th.Start();
        }

        public string TrafficInString
        {
            get { return _trafficInString; }
            set
            {
                _trafficInString = value;
                OnPropertyChanged(() => TrafficInString);
            }
        }

        public string TrafficOutString
        {
            get { return _trafficOutString; }
            set
            {
                _trafficOutString = value;
                OnPropertyChanged(() => TrafficOutString);
            }
        }

        public List<object> Servers
        {
            get { return _servers; }
            set
            {
                _servers = value;
                OnPropertyChanged(() => Servers);
            }
        }

        public string SelectedServerId
        {
            get { return _selectedServerId; }
            set
            {
                _selectedServerId = value;
                OnPropertyChanged(() => SelectedServerId);
            }
        }

        public ServersPanelViewModel()
        {
            // Because the view model starts as Disconnected, a first poll returning Disconnected
            // raises nothing, while a first poll returning Connected raises VpnConnected.
            _connectionState = VpnConnectionState.Disconnected;
            _connectionStateCheckIntervalMilliseconds = 2500;
            _trafficInString = Helper.GetNiceSizeString(0);
            _trafficOutString = Helper.GetNiceSizeString(0);

            PanelName = "ServersPanel";

            // Loads the server list off the UI thread; ContinueWith runs after the load finishes,
            // even if it failed and was logged.
            Task.Factory.StartNew(() =>
                                  Helper.TryCatchLog(() =>
                                  {
                                      var vpnList = ApiClient.Instance.VpnList();

                                      var ls = new List<object>
                                      {
                                          new { Name = "Random server", Id = string.Empty },
                                      };
                                      // Each server appears as "country - serverIp", with srvId as
                                      // the value sent to LoadKeys.
                                      ls.AddRange(vpnList.data.Select(v => new { Name = string.Format("{0} - {1}", v.country, v.serverIp), Id = v.srvId }));
                                      Servers = ls;

                                      // Selects the "Random server" entry, whose Id is also
                                      // string.Empty.
                                      SelectedServerId = string.Empty;
                                  })).ContinueWith(_ =>
                                                   {
                                                       // Auto-start needs both the user setting turned on
                                                       // and the app option not disabling it.
                                                       if (Settings.User.AutoStartVpn && !App.Current.Options.DisableAutoStartVpn)
                                                           Reconnect();
                                                   });

            // Generate the script files to be used when DNS Leak is enabled and disabled.
            Task.Factory.StartNew(() => VpnManager.Instance.GenerateDnsLeakScripts());

            // The handler queues its work on a new task, so the monitor thread that raised the
            // event goes straight back to polling.
            VpnConnected += (_, __) =>
            {
                Task.Factory.StartNew(() =>
                {
                    // Enable the DNS Leak
                    VpnManager.Instance.DnsLeakFix();

                    // Refresh IP
                    MainWindowViewModel.Current.RefreshCountryIp(3, true, true);

                    // Make a sound
                    SoundNotification.Instance.VpnConnected();

                    // Restart client XMPP connection
                    XmppManager.Instance.Reset();
                    // XMPP is reset, interaction is stopped and started again, and only then does
                    // it reconnect, so the chat layer binds to a connection made through the
                    // tunnel.
                    PanelNavigator.Instance.ContactsPanelViewModel.StopXmppInteraction();
                    PanelNavigator.Instance.ContactsPanelViewModel.StartXmppInteraction();
                    XmppManager.Instance.Connect();

                    // Show internal VPN IP address
                    InternalIP = VpnManager.Instance.GetTapAdapterIpAddress();
                });
            };

            VpnDisconnected += (_, __) =>
            {
                Task.Factory.StartNew(() => 
                                      { 
                                          VpnManager.Instance.DnsLeakRestore();

                                          // Refresh IP
                                          MainWindowViewModel.Current.RefreshCountryIp(1, true, true);

                                          // Restart client XMPP connection
                                          if (App.Current.Options.DisableXmppRequiresVpn)
                                          {
                                              XmppManager.Instance.Reset();
                                              PanelNavigator.Instance.ContactsPanelViewModel.StopXmppInteraction();
                                              PanelNavigator.Instance.ContactsPanelViewModel.StartXmppInteraction();
                                              XmppManager.Instance.Connect(); 
                                          }
                                          else
                                              XmppManager.Instance.Connection.Close();
                                      });
            };

            // The monitor starts once the handlers above are subscribed, so a tunnel that is
            // already connected at the first poll still runs them.
            SetUpConnectionStateMonitor();
        }
    }
}
