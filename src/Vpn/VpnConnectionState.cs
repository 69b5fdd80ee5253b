/*
 * Names the stages of a VPN connection; Disconnected is the default value.
 */
namespace Cyvanix.Client.Win.Vpn
{
	public enum VpnConnectionState
	{
		Disconnected,
		Connecting,
		TcpConnect,
		Wait,
		GetConfig,
		AssignIp,
		AddRoutes,
		Connected,
		Reconnecting
	}
}
