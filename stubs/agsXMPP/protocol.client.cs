// Stand-in for the agsXMPP library (own code written from the program's callers; a working XMPP client):
// the client stanzas, the presence manager and the event delegates of XmppClientConnection.
using System;
using System.Xml.Linq;
using agsXMPP.Sasl;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.iq.roster;

namespace agsXMPP.protocol.client
{
	public enum MessageType
	{
		chat,
		groupchat
	}

	public enum PresenceType
	{
		available,
		subscribe,
		subscribed,
		unavailable,
		unsubscribe,
		unsubscribed,
		invisible
	}

	public enum ShowType
	{
		chat,
		dnd
	}

	public enum IqType
	{
		get,
		set
	}

	public delegate void ObjectHandler(object sender);

	public delegate void ErrorHandler(object sender, Exception ex);

	public delegate void XmlHandler(object sender, string xml);

	public delegate void ElementHandler(object sender, Element element);

	public delegate void XmppConnectionStateHandler(object sender, XmppConnectionState state);

	public delegate void SaslEventHandler(object sender, SaslEventArgs args);

	public delegate void RosterHandler(object sender, RosterItem item);

	public delegate void MessageHandler(object sender, Message message);

	public delegate void PresenceHandler(object sender, Presence presence);

	public delegate void IqHandler(object sender, IQ iq);

	internal static class Xmlns
	{
		public const string Client = "jabber:client";
	}

	/// <summary>
	/// What messages, presences and IQs share: their addresses and id.
	/// </summary>
	public class Stanza : Element
	{
		protected Stanza(string tagName)
			: base(tagName, Xmlns.Client)
		{
		}

		internal Stanza(XElement xml)
			: base(xml)
		{
		}

		public Jid From
		{
			get { return GetJid("from"); }
			set { SetJid("from", value); }
		}

		public Jid To
		{
			get { return GetJid("to"); }
			set { SetJid("to", value); }
		}

		public string Id
		{
			get { return GetAttribute("id"); }
			set { SetAttribute("id", value); }
		}
	}

	public class Message : Stanza
	{
		public Message()
			: base("message")
		{
		}

		internal Message(XElement xml)
			: base(xml)
		{
		}

		public Message(Jid to, Jid from, string body)
			: this()
		{
			To = to;
			From = from;
			Body = body;
		}

		/// <summary>
		/// The type attribute; a message without one reads as chat (the only kinds known here).
		/// </summary>
		public MessageType Type
		{
			get { return ParseEnum(GetAttribute("type"), MessageType.chat); }
			set { SetAttribute("type", value.ToString()); }
		}

		public string Body
		{
			get { return GetTag("body"); }
			set { SetTag("body", value); }
		}
	}

	public class Presence : Stanza
	{
		public Presence()
			: base("presence")
		{
		}

		internal Presence(XElement xml)
			: base(xml)
		{
		}

		public Presence(ShowType show, string status)
			: this()
		{
			Show = show;
			Status = status;
		}

		/// <summary>
		/// The type attribute; available is a presence without one.
		/// </summary>
		public PresenceType Type
		{
			get { return ParseEnum(GetAttribute("type"), PresenceType.available); }
			set { SetAttribute("type", value == PresenceType.available ? null : value.ToString()); }
		}

		/// <summary>
		/// The show element; a presence without one reads as chat (the only kinds known here).
		/// </summary>
		public ShowType Show
		{
			get { return ParseEnum(GetTag("show"), ShowType.chat); }
			set { SetTag("show", value.ToString()); }
		}

		public string Status
		{
			get { return GetTag("status"); }
			set { SetTag("status", value); }
		}
	}

	public class IQ : Stanza
	{
		public IQ(IqType type, Jid from, Jid to)
			: base("iq")
		{
			SetAttribute("type", type.ToString());
			From = from;
			To = to;
		}

		internal IQ(XElement xml)
			: base(xml)
		{
		}
	}

	/// <summary>
	/// Sends the subscription presences (addressed to the bare JID).
	/// </summary>
	public class PresenceManager
	{
		private readonly XmppClientConnection _connection;

		internal PresenceManager(XmppClientConnection connection)
		{
			_connection = connection;
		}

		public void Subscribe(Jid to)
		{
			Send(to, PresenceType.subscribe);
		}

		public void Unsubscribe(Jid to)
		{
			Send(to, PresenceType.unsubscribe);
		}

		public void ApproveSubscriptionRequest(Jid to)
		{
			Send(to, PresenceType.subscribed);
		}

		public void RefuseSubscriptionRequest(Jid to)
		{
			Send(to, PresenceType.unsubscribed);
		}

		private void Send(Jid to, PresenceType type)
		{
			_connection.Send(new Presence { To = new Jid(to.Bare), Type = type });
		}
	}
}
