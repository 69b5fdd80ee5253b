// Stand-in for the agsXMPP library (own code written from the program's callers): the JID and a
// working XMPP client connection. Open connects by TCP (with UseSSL, TLS from the first byte) to the
// chat server, signs in with SASL PLAIN, binds the resource and then reads the stream on its own
// thread, raising the events for what arrives. The server's certificate is accepted without a
// check: the chat server here, the prosody that stubs/api_server.py starts, has a self-signed one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using agsXMPP.Sasl;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using agsXMPP.protocol.x.muc;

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
	/// Sends IQs and hands each answer (result or error) to the callback given for its id.
	/// </summary>
	public class IqGrabber
	{
		private readonly XmppClientConnection _connection;
		private readonly Dictionary<string, IqCB> _callbacks = new Dictionary<string, IqCB>();

		internal IqGrabber(XmppClientConnection connection)
		{
			_connection = connection;
		}

		public void SendIq(IQ iq, IqCB callback)
		{
			if (iq.Id == null)
				iq.Id = Guid.NewGuid().ToString();
			lock (_callbacks)
				_callbacks[iq.Id] = callback;
			_connection.Send(iq);
		}

		/// <summary>
		/// Runs and forgets the callback waiting for this answer's id, if one waits.
		/// </summary>
		internal void Answer(IQ iq)
		{
			IqCB callback;
			lock (_callbacks)
			{
				if (iq.Id == null || !_callbacks.TryGetValue(iq.Id, out callback))
					return;
				_callbacks.Remove(iq.Id);
			}
			if (callback != null)
				callback(_connection, iq, null);
		}
	}

	/// <summary>
	/// Routes incoming presences from a JID (as its comparer matches it) to a callback.
	/// </summary>
	public class PresenceGrabber
	{
		private readonly XmppClientConnection _connection;
		private readonly List<Tuple<Jid, IComparer, PresenceCB, object>> _entries = new List<Tuple<Jid, IComparer, PresenceCB, object>>();

		internal PresenceGrabber(XmppClientConnection connection)
		{
			_connection = connection;
		}

		public void Add(Jid jid, IComparer comparer, PresenceCB callback, object data)
		{
			lock (_entries)
				_entries.Add(Tuple.Create(jid, comparer, callback, data));
		}

		public void Remove(Jid jid)
		{
			lock (_entries)
				_entries.RemoveAll(e => e.Item2.Compare(e.Item1, jid) == 0);
		}

		internal void Handle(Presence presence)
		{
			// A copy: a callback may remove itself.
			List<Tuple<Jid, IComparer, PresenceCB, object>> entries;
			lock (_entries)
				entries = _entries.ToList();
			foreach (var entry in entries)
				if (presence.From != null && entry.Item2.Compare(entry.Item1, presence.From) == 0)
					entry.Item3(_connection, presence, entry.Item4);
		}
	}

	public class XmppClientConnection
	{
		private const string StreamsNamespace = "http://etherx.jabber.org/streams";
		private const string SaslNamespace = "urn:ietf:params:xml:ns:xmpp-sasl";
		private const string BindNamespace = "urn:ietf:params:xml:ns:xmpp-bind";
		private const string SessionNamespace = "urn:ietf:params:xml:ns:xmpp-session";

		private readonly string _server;
		private readonly int _port;
		private readonly object _writeLock = new object();
		private TcpClient _client;
		private Stream _stream;
		private volatile bool _closing;

		public XmppClientConnection(string server, int port)
		{
			_server = server;
			_port = port;
			PresenceManager = new PresenceManager(this);
			RosterManager = new RosterManager(this);
			IqGrabber = new IqGrabber(this);
			PresenceGrabber = new PresenceGrabber(this);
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
		public event ObjectHandler OnRosterStart;
		public event ObjectHandler OnRosterEnd;
		public event ErrorHandler OnError;
		public event RosterHandler OnRosterItem;
		public event PresenceHandler OnPresence;
		public event MessageHandler OnMessage;
		public event IqHandler OnIq;
		public event XmlHandler OnReadXml;
		public event ElementHandler OnAuthError;

		/// <summary>
		/// Returns at once: the connection, the sign-in and then the reading of the stream run on
		/// the connection's own thread.
		/// </summary>
		public void Open(string username, string password, string resource)
		{
			MyJID = new Jid(username, _server, resource);
			_closing = false;
			new Thread(() => Run(username, password, resource)) { IsBackground = true, Name = "XMPP " + _server }.Start();
		}

		/// <summary>
		/// Opens without a user name (the Facebook sign-in): OnSaslStart lets the caller pick the
		/// mechanism. Facebook's chat belongs to the sign-in service that stubs/Facebook refuses, so
		/// the sign-in fails at once and nothing is connected.
		/// </summary>
		public void Open()
		{
			var saslStart = OnSaslStart;
			if (saslStart != null)
				saslStart(this, new SaslEventArgs());

			var failure = new Element("failure", SaslNamespace) { InnerXml = "<not-authorized/><text>Facebook's chat is not reachable from this build.</text>" };
			var authError = OnAuthError;
			if (authError != null)
				authError(this, failure);
			RaiseStateChanged(XmppConnectionState.Disconnected);
		}

		private void Run(string username, string password, string resource)
		{
			Exception error = null;
			try
			{
				_client = new TcpClient();
				_client.Connect(_server, _port);
				Stream stream = _client.GetStream();
				if (UseSSL)
				{
					var ssl = new SslStream(stream, false, (s, certificate, chain, errors) => true);
					ssl.AuthenticateAsClient(_server);
					stream = ssl;
				}
				_stream = stream;

				var reader = OpenStream();
				ReadElement(reader); // the features, which offer PLAIN
				var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + username + "\0" + password));
				Write("<auth xmlns='" + SaslNamespace + "' mechanism='PLAIN'>" + credentials + "</auth>");
				var answer = ReadElement(reader);
				if (answer == null || answer.Name != XName.Get("success", SaslNamespace))
				{
					var authError = OnAuthError;
					if (authError != null && answer != null)
						authError(this, Element.Wrap(answer));
					return;
				}

				reader = OpenStream();
				var features = ReadElement(reader);
				var bound = Request(reader, "<bind xmlns='" + BindNamespace + "'><resource>" + SecurityElement.Escape(resource) + "</resource></bind>");
				MyJID = new Jid(bound.Descendants(XName.Get("jid", BindNamespace)).First().Value);
				if (features != null && features.Element(XName.Get("session", SessionNamespace)) != null)
					Request(reader, "<session xmlns='" + SessionNamespace + "'/>");

				Authenticated = true;
				RaiseStateChanged(XmppConnectionState.Connected);
				var login = OnLogin;
				if (login != null)
					login(this);

				if (AutoRoster)
					IqGrabber.SendIq(new IQ(IqType.get, null, null) { InnerXml = "<query xmlns='" + RosterItem.Xmlns + "'/>" }, (s, result, d) => ReceiveRoster(result));
				else if (AutoPresence)
					SendMyPresence();

				for (var xml = ReadElement(reader); xml != null; xml = ReadElement(reader))
				{
					if (xml.Name == XName.Get("error", StreamsNamespace))
						throw new IOException("The server ended the stream: " + xml);
					try
					{
						Dispatch(xml);
					}
					catch (Exception e)
					{
						var onError = OnError;
						if (onError != null)
							onError(this, e);
					}
				}
			}
			catch (Exception e)
			{
				error = e;
			}
			finally
			{
				Disconnect(error);
			}
		}

		/// <summary>
		/// Sends the stream header and reads the server's; the reader then stands on the stream's
		/// root, and each ReadElement gives the next top-level element.
		/// </summary>
		private XmlReader OpenStream()
		{
			Write("<?xml version='1.0'?><stream:stream to='" + _server + "' xmlns='jabber:client' xmlns:stream='" + StreamsNamespace + "' version='1.0'>");
			var reader = XmlReader.Create(_stream, new XmlReaderSettings { CloseInput = false, DtdProcessing = DtdProcessing.Prohibit });
			reader.MoveToContent();
			return reader;
		}

		/// <summary>
		/// The next top-level element, or null at the end of the stream. ReadSubtree stops at the
		/// element's end, so a stanza is handled without waiting for the next one.
		/// </summary>
		private XElement ReadElement(XmlReader reader)
		{
			while (reader.Read())
			{
				if (reader.NodeType == XmlNodeType.EndElement)
					return null;
				if (reader.NodeType != XmlNodeType.Element)
					continue;

				using (var subtree = reader.ReadSubtree())
					return XElement.Load(subtree);
			}
			return null;
		}

		/// <summary>
		/// An IQ set during the sign-in, whose result is the next element the server sends.
		/// </summary>
		private XElement Request(XmlReader reader, string content)
		{
			var id = Guid.NewGuid().ToString();
			Write("<iq type='set' id='" + id + "'>" + content + "</iq>");
			var answer = ReadElement(reader);
			if (answer == null || (string)answer.Attribute("id") != id || (string)answer.Attribute("type") != "result")
				throw new IOException("The server refused the sign-in step: " + answer);
			return answer;
		}

		private void Dispatch(XElement xml)
		{
			// Invitations and roster items are read back as the stand-in's classes (FirstChild and
			// Element.Wrap find them through the XML's annotation).
			foreach (var invite in xml.Descendants(XName.Get("invite", agsXMPP.protocol.x.muc.Xmlns.User)).ToList())
				new Invite(invite);
			foreach (var item in xml.Descendants(XName.Get("item", RosterItem.Xmlns)).ToList())
				new RosterItem(item);
			var readXml = OnReadXml;
			if (readXml != null)
				readXml(this, xml.ToString(SaveOptions.DisableFormatting));

			switch (xml.Name.LocalName)
			{
				case "message":
					var onMessage = OnMessage;
					if (onMessage != null)
						onMessage(this, new Message(xml));
					break;
				case "presence":
					var presence = new Presence(xml);
					PresenceGrabber.Handle(presence);
					var onPresence = OnPresence;
					if (onPresence != null)
						onPresence(this, presence);
					break;
				case "iq":
					var iq = new IQ(xml);
					var type = iq.GetAttribute("type");
					if (type == "result" || type == "error")
						IqGrabber.Answer(iq);
					else if (type == "set" && xml.Element(XName.Get("query", RosterItem.Xmlns)) != null)
					{
						// A roster push: the server is told that it arrived.
						RaiseRosterItems(iq);
						Write("<iq type='result' id='" + SecurityElement.Escape(iq.Id) + "'/>");
					}
					var onIq = OnIq;
					if (onIq != null)
						onIq(this, iq);
					break;
			}
		}

		private void ReceiveRoster(IQ result)
		{
			var rosterStart = OnRosterStart;
			if (rosterStart != null)
				rosterStart(this);
			RaiseRosterItems(result);
			var rosterEnd = OnRosterEnd;
			if (rosterEnd != null)
				rosterEnd(this);

			if (AutoPresence)
				SendMyPresence();
		}

		private void RaiseRosterItems(IQ iq)
		{
			var rosterItem = OnRosterItem;
			if (rosterItem == null)
				return;
			foreach (var item in iq.Xml.Descendants(XName.Get("item", RosterItem.Xmlns)))
				rosterItem(this, (RosterItem)Element.Wrap(item));
		}

		private void Disconnect(Exception error)
		{
			Authenticated = false;
			lock (_writeLock)
			{
				_stream = null;
				if (_client != null)
					_client.Close();
			}

			var onError = OnError;
			if (error != null && !_closing && onError != null)
				onError(this, error);
			RaiseStateChanged(XmppConnectionState.Disconnected);
		}

		private void RaiseStateChanged(XmppConnectionState state)
		{
			var stateChanged = OnXmppConnectionStateChanged;
			if (stateChanged != null)
				stateChanged(this, state);
		}

		/// <summary>
		/// Ends the stream and closes the socket; the reading thread then raises the
		/// disconnection.
		/// </summary>
		public void Close()
		{
			_closing = true;
			try
			{
				Write("</stream:stream>");
			}
			catch (Exception e) when (e is IOException || e is ObjectDisposedException)
			{
			}
			lock (_writeLock)
				if (_client != null)
					_client.Close();
		}

		public void Send(Element element)
		{
			Write(element.ToString());
		}

		/// <summary>
		/// Sends a plain available presence.
		/// </summary>
		public void SendMyPresence()
		{
			Send(new Presence());
		}

		/// <summary>
		/// Writes to the stream (nothing while no stream is open) and raises OnWriteXml.
		/// </summary>
		private void Write(string xml)
		{
			lock (_writeLock)
			{
				if (_stream == null)
					return;
				var bytes = Encoding.UTF8.GetBytes(xml);
				_stream.Write(bytes, 0, bytes.Length);
				_stream.Flush();
			}

			var writeXml = OnWriteXml;
			if (writeXml != null)
				writeXml(this, xml);
		}
	}
}
