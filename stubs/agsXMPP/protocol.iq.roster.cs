// Stand-in for the agsXMPP library (own code written from the program's callers; a working XMPP client):
// roster items and the roster manager, which sends the roster-set IQs.
using System;
using System.Xml.Linq;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;

namespace agsXMPP.protocol.iq.roster
{
	public enum SubscriptionType
	{
		both,
		to,
		from,
		none,
		remove
	}

	public class RosterItem : Element
	{
		internal const string Xmlns = "jabber:iq:roster";

		internal RosterItem()
			: base("item", Xmlns)
		{
		}

		internal RosterItem(XElement xml)
			: base(xml)
		{
		}

		public Jid Jid
		{
			get { return GetJid("jid"); }
			internal set { SetJid("jid", value); }
		}

		public string Name
		{
			get { return GetAttribute("name"); }
			internal set { SetAttribute("name", value); }
		}

		/// <summary>
		/// The subscription attribute; an item without one reads as none.
		/// </summary>
		public SubscriptionType Subscription
		{
			get { return ParseEnum(GetAttribute("subscription"), SubscriptionType.none); }
			internal set { SetAttribute("subscription", value.ToString()); }
		}
	}

	/// <summary>
	/// Each call sends one roster-set IQ holding one item with the contact's bare JID.
	/// </summary>
	public class RosterManager
	{
		private readonly XmppClientConnection _connection;

		internal RosterManager(XmppClientConnection connection)
		{
			_connection = connection;
		}

		public void AddRosterItem(Jid jid)
		{
			AddRosterItem(jid, null);
		}

		public void AddRosterItem(Jid jid, string name)
		{
			Send(new RosterItem { Jid = new Jid(jid.Bare), Name = name });
		}

		public void UpdateRosterItem(Jid jid, string name)
		{
			AddRosterItem(jid, name);
		}

		public void RemoveRosterItem(Jid jid)
		{
			Send(new RosterItem { Jid = new Jid(jid.Bare), Subscription = SubscriptionType.remove });
		}

		private void Send(RosterItem item)
		{
			var query = new Element("query", RosterItem.Xmlns);
			query.AddChild(item);
			var iq = new IQ(IqType.set, null, null) { Id = Guid.NewGuid().ToString() };
			iq.AddChild(query);
			_connection.Send(iq);
		}
	}
}
