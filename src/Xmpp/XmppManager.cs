using Cyvanix.Client.Win.Communication;
using agsXMPP.Xml.Dom;
using agsXMPP;

namespace Cyvanix.Client.Win.Xmpp
{
	public class XmppManager
	{
		public const string XmppServer = "xmpp.messaging.example";
		public const string ConferenceXmppServer = "conference.xmpp.messaging.example";

		#region Singleton code

		private static volatile object _classSyncRoot = new object();
		private static XmppManager _instance;

		public static XmppManager Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (_classSyncRoot)
						if (_instance == null)
							_instance = new XmppManager();
				}

				return _instance;
			}
		}

		#endregion

		private XmppClientConnection _connection;
		/// <summary>
		/// Gets or sets the chat account connection.
		/// </summary>
		/// <value>
		/// The chat account connection.
		/// </value>
		public XmppClientConnection Connection
		{
			get { return _connection; }
			private set { _connection = value; }
		}

		private agsXMPP.protocol.x.muc.MucManager _mucManager;
		/// <summary>
		/// Gets or sets the muc manager.
		/// </summary>
		/// <value>
		/// The muc manager.
		/// </value>
		public agsXMPP.protocol.x.muc.MucManager MucManager
		{
			get { return _mucManager; }
			private set { _mucManager = value; }
		}

		private XmppManager()
		{
			Reset();
		}

		/// <summary>
		/// Connects the specified username.
		/// </summary>
		/// <param name="username">The username.</param>
		/// <param name="password">The password.</param>
		public void Connect(string username = null, string password = null)
		{
			Helper.TryCatchWrap<XmppException>(() =>
			{
				// When either credential is null, both are rebuilt from the current API session:
				// the user is the account id at XmppServer and the password is the MD5 string of
				// the session key, so a lone caller value is discarded.
				if (username == null || password == null)
				{
					username = ApiClient.Instance.Auth.CyvanixId + "@" + XmppServer;
					password = Helper.GetMd5String(ApiClient.Instance.Auth.SessionKey);
				}

				var jid = new Jid(username);
				// The resource is always the account id, replacing any resource given in the
				// username.
				jid.Resource = ApiClient.Instance.Auth.CyvanixId;

				Connection.Open(jid.User, password, jid.Resource);
			});
		}

		/// <summary>
		/// Resets this instance.
		/// </summary>
		public void Reset()
		{
			Helper.TryCatchLog(() =>
			{
				// Close failures are only logged, so a fresh connection is still built.
				if (Connection != null)
					Connection.Close();
			});

			Helper.TryCatchWrap<XmppException>(() =>
			{
				// Port 5223 with UseSSL uses TLS from the first byte of the connection.
				Connection = new XmppClientConnection(XmppServer, 5223);
				Connection.UseSSL = true;
				Connection.AutoRoster = true;
				Connection.AutoPresence = true;

				// MucManager is bound to this connection, so it is rebuilt with every reset.
				MucManager = new agsXMPP.protocol.x.muc.MucManager(Connection);
			});
		}
	}
}
