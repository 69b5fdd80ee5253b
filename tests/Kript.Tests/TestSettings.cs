using Xunit;

// The program's singletons (ApiClient.Instance, Settings, CyvanixKeyStore.Current, VpnManager.Instance)
// are shared by all tests, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
