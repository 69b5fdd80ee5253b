// Stand-in for the agsXMPP library (own code written from the program's callers; a working XMPP client):
// multi-user chat elements and the MUC manager, which sends the room stanzas.
using System;
using System.Globalization;
using System.Xml.Linq;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;

namespace agsXMPP.protocol.x.muc
{
	internal static class Xmlns
	{
		public const string Muc = "http://jabber.org/protocol/muc";
		public const string User = "http://jabber.org/protocol/muc#user";
		public const string Admin = "http://jabber.org/protocol/muc#admin";
		public const string Owner = "http://jabber.org/protocol/muc#owner";
		public const string Data = "jabber:x:data";
	}

	/// <summary>
	/// The x element of a presence that joins a room.
	/// </summary>
	public class Muc : Element
	{
		public Muc()
			: base("x", Xmlns.Muc)
		{
		}

		public History History
		{
			get { return FindChild("history", Xmlns.Muc) as History; }
			set
			{
				var old = FindChild("history", Xmlns.Muc);
				if (old != null)
					old.Xml.Remove();
				if (value != null)
					AddChild(value);
			}
		}
	}

	/// <summary>
	/// How many earlier room messages to replay on join.
	/// </summary>
	public class History : Element
	{
		public History(int maxStanzas)
			: base("history", Xmlns.Muc)
		{
			SetAttribute("maxstanzas", maxStanzas.ToString(CultureInfo.InvariantCulture));
		}
	}

	public class Invite : Element
	{
		internal Invite()
			: base("invite", Xmlns.User)
		{
		}

		internal Invite(XElement xml)
			: base(xml)
		{
		}

		public Jid To
		{
			get { return GetJid("to"); }
			internal set { SetJid("to", value); }
		}
	}

	public class MucManager
	{
		private readonly XmppClientConnection _connection;

		public MucManager(XmppClientConnection connection)
		{
			_connection = connection;
		}

		/// <summary>
		/// Sends an available presence with a Muc child to room/nickname.
		/// </summary>
		public void JoinRoom(Jid room, string nickname)
		{
			var presence = new Presence { To = new Jid(room.User, room.Server, nickname) };
			presence.AddChild(new Muc());
			_connection.Send(presence);
		}

		/// <summary>
		/// Submits an empty configuration form to the room owner namespace (keeps the defaults).
		/// </summary>
		public void AcceptDefaultConfiguration(Jid room)
		{
			var form = new Element("x", Xmlns.Data);
			form.SetAttribute("type", "submit");
			SendIq(room, Xmlns.Owner, form);
		}

		/// <summary>
		/// Sets the user's affiliation with the room to member.
		/// </summary>
		public void GrantMembership(Jid room, Jid user)
		{
			var item = new Element("item", Xmlns.Admin);
			item.SetAttribute("affiliation", "member");
			item.SetAttribute("jid", user.Bare);
			SendIq(room, Xmlns.Admin, item);
		}

		/// <summary>
		/// Sends the room a message whose x child holds an Invite to the user.
		/// </summary>
		public void Invite(Jid to, Jid room)
		{
			var x = new Element("x", Xmlns.User);
			x.AddChild(new Invite { To = new Jid(to.Bare) });
			var message = new Message { To = new Jid(room.Bare) };
			message.AddChild(x);
			_connection.Send(message);
		}

		private void SendIq(Jid room, string queryNamespace, Element content)
		{
			var query = new Element("query", queryNamespace);
			query.AddChild(content);
			var iq = new IQ(IqType.set, _connection.MyJID, new Jid(room.Bare)) { Id = Guid.NewGuid().ToString() };
			iq.AddChild(query);
			_connection.Send(iq);
		}
	}
}
