/*
 * Hosts PluginApiService as a WCF web endpoint on a fixed local HTTP address, through a lazily
 * created process-wide singleton. Start first runs Stop on any earlier host, then builds a
 * WebServiceHost with an enlarged WebHttpBinding, enables metadata over HTTP GET, and opens it.
 * Stop aborts a faulted host and closes any other one. The _host field is never cleared, so it
 * keeps referring to the last host built.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Xml;

namespace Cyvanix.Client.Win.Plugins.PluginsApi
{
    public class PluginApiServiceHost
    {
        /// <summary>
        /// Serves only as the lock for first creation of the singleton.
        /// </summary>
        private static volatile object _classSyncRoot = new object();

        private static PluginApiServiceHost _instance;

        private WebServiceHost _host;

        public static PluginApiServiceHost Instance
        {
            get
            {
                // The outer check skips locking once the instance exists. The inner check stops
                // two threads that both saw null from each creating an instance.
                if (_instance == null)
                {
                    lock (_classSyncRoot)
                    {
                        if (_instance == null)
                            _instance = new PluginApiServiceHost();
                    }
                }

                return _instance;
            }
        }

        private PluginApiServiceHost()
        {
        }

        public void Start()
        {
            Helper.TryCatchLog(() => {

                // Stopping first lets Start also act as a restart, because the previous host
                // releases the address before a new one is opened on it.
                Stop();

                _host = new WebServiceHost(
                    typeof(PluginApiService),
                    new Uri("http://localhost:29993/WetApi/")
                    );

                var binding = new WebHttpBinding()
                {
                    MaxReceivedMessageSize = 1024 * 1024 * 256,
                    MaxBufferPoolSize = 1024 * 1024 * 256,
                    MaxBufferSize = 1024 * 1024 * 256,
                    ReceiveTimeout = TimeSpan.FromSeconds(360),
                    SendTimeout = TimeSpan.FromSeconds(360),
                    ReaderQuotas = new XmlDictionaryReaderQuotas()
                    {
                        MaxArrayLength = 1024 * 1024 * 256,
                        MaxBytesPerRead = 1024 * 1024 * 256,
                        MaxDepth = 1024 * 1024 * 256,
                        MaxNameTableCharCount = 1024 * 1024 * 256,
                        MaxStringContentLength = 1024 * 1024 * 256
                    }
                };
                
                // An empty relative address places the endpoint at the base address itself.
                _host.AddServiceEndpoint(typeof(IPluginApiService), binding, "");

                // Publishes service metadata over HTTP GET at the base address, with exported
                // policy written in WS-Policy 1.5.
                var behavior = new ServiceMetadataBehavior()
                {
                    HttpGetEnabled = true,
                    MetadataExporter =
                    {
                        PolicyVersion = PolicyVersion.Policy15
                    }
                };

                _host.Description.Behaviors.Add(behavior);

                _host.Open();

            });
        }

        public void Stop()
        {
            Helper.TryCatchLog(() => {

                // Close on a faulted communication object throws, so the faulted check must come
                // before the Close branch.
                if (_host != null && _host.State == CommunicationState.Faulted)
                    _host.Abort();
                else if (_host != null)
                    _host.Close();

            });
        }
    }
}
