// Stand-in for the agsXMPP library (own code written from the program's callers; no network):
// the JID and the client connection. Open() only marks the connection as signed in and Send()
// only hands the stanza's XML to OnWriteXml, so the program runs and shows what it sends.
using System;
using System.Collections;
using agsXMPP.Sasl;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;

namespace agsXMPP
{
	/// <summary>
	/// "user@server/resource"; user and resource may be absent.
	/// </summary>
	public class Jid
	{
		public Jid(string jid)
		{
			if (jid == null)
				throw new ArgumentNullException("jid");

			var slash = jid.IndexOf('/');
			var bare = slash < 0 ? jid : jid.Substring(0, slash);
			Resource = slash < 0 ? null : jid.Substring(slash + 1);

			var at = bare.IndexOf('@');
			User = at < 0 ? null : bare.Substring(0, at);
			Server = at < 0 ? bare : bare.Substring(at + 1);
		}

		public Jid(string user, string server, string resource)
		{
			User = user;
			Server = server;
			Resource = resource;
		}

		public string User { get; set; }

		public string Server { get; set; }

		public string Resource { get; set; }

		public string Bare
		{
			get { return string.IsNullOrEmpty(User) ? Server : User + "@" + Server; }
		}

		public override string ToString()
		{
			return string.IsNullOrEmpty(Resource) ? Bare : Bare + "/" + Resource;
		}
	}

	public enum XmppConnectionState
	{
		Disconnected,
		Connected
	}

	public delegate void PresenceCB(object sender, Presence presence, object data);

	public delegate void IqCB(object sender, IQ iq, object data);

	/// <summary>
	/// Sends an IQ whose answer would go to the callback; no answer arrives without a network.
	/// </summary>
	public class IqGrabber
	{
		private readonly XmppClientConnection _connection;

		internal IqGrabber(XmppClientConnection connection)
		{
			_connection = connection;
		}

		public void SendIq(IQ iq, IqCB callback)
		{
			if (iq.Id == null)
				iq.Id = Guid.NewGuid().ToString();
			_connection.Send(iq);
		}
	}

	/// <summary>
	/// Would route incoming presences from a JID to a callback; none arrive without a network.
	/// </summary>
	public class PresenceGrabber
	{
		internal PresenceGrabber()
		{
		}

		public void Add(Jid jid, IComparer comparer, PresenceCB callback, object data)
		{
		}

		public void Remove(Jid jid)
		{
		}
	}

	public class XmppClientConnection
	{
		private readonly string _server;

		/// <summary>
		/// No socket is opened, so the port is not kept.
		/// </summary>
		public XmppClientConnection(string server, int port)
		{
			_server = server;
			PresenceManager = new PresenceManager(this);
			RosterManager = new RosterManager(this);
			IqGrabber = new IqGrabber(this);
			PresenceGrabber = new PresenceGrabber();
		}

		public bool UseSSL { get; set; }

		public bool AutoRoster { get; set; }

		public bool AutoPresence { get; set; }

		public bool Authenticated { get; private set; }

		public Jid MyJID { get; private set; }

		public PresenceManager PresenceManager { get; private set; }

		public RosterManager RosterManager { get; private set; }

		public IqGrabber IqGrabber { get; private set; }

		public PresenceGrabber PresenceGrabber { get; private set; }

		public event ObjectHandler OnLogin;
		public event SaslEventHandler OnSaslStart;
		public event XmppConnectionStateHandler OnXmppConnectionStateChanged;
		public event XmlHandler OnWriteXml;

		// Raised by a server's replies, which never come here.
#pragma warning disable 67
		public event ObjectHandler OnRosterStart;
		public event ObjectHandler OnRosterEnd;
		public event ErrorHandler OnError;
		public event RosterHandler OnRosterItem;
		public event PresenceHandler OnPresence;
		public event MessageHandler OnMessage;
		public event IqHandler OnIq;
		public event XmlHandler OnReadXml;
		public event ElementHandler OnAuthError;
#pragma warning restore 67

		public void Open(string username, string password, string resource)
		{
			SignIn(new Jid(username, _server, resource));
		}

		/// <summary>
		/// Opens without a user name (the Facebook sign-in): OnSaslStart lets the caller pick the
		/// mechanism first.
		/// </summary>
		public void Open()
		{
			var saslStart = OnSaslStart;
			if (saslStart != null)
				saslStart(this, new SaslEventArgs());
			SignIn(new Jid(null, _server, null));
		}

		private void SignIn(Jid myJid)
		{
			MyJID = myJid;
			Authenticated = true;

			var stateChanged = OnXmppConnectionStateChanged;
			if (stateChanged != null)
				stateChanged(this, XmppConnectionState.Connected);

			var login = OnLogin;
			if (login != null)
				login(this);
		}

		public void Close()
		{
			if (!Authenticated)
				return;

			Authenticated = false;
			var stateChanged = OnXmppConnectionStateChanged;
			if (stateChanged != null)
				stateChanged(this, XmppConnectionState.Disconnected);
		}

		public void Send(Element element)
		{
			var writeXml = OnWriteXml;
			if (writeXml != null)
				writeXml(this, element.ToString());
		}

		/// <summary>
		/// Sends a plain available presence.
		/// </summary>
		public void SendMyPresence()
		{
			Send(new Presence());
		}
	}
}
