/*
 * Tests that sign two fresh accounts in to the chat server and drive subscriptions, encrypted
 * direct messages and group rooms between them. The constructor logs A in and opens A's connection
 * directly on port 5223 over SSL. Its password is the MD5 string of A's session key. It then logs
 * B in and connects B through the shared XmppManager singleton. Event handlers on both connections
 * push roster items, presences and messages into blocking queues. Each test waits on those queues
 * with WaitFor, which takes and discards events until one matches or the shared timeout runs out.
 * Dispose closes both connections before the scope restores the working directory and Auth.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using agsXMPP;
using agsXMPP.Collections;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using agsXMPP.protocol.x.muc;
using agsXMPP.Xml.Dom;
using Cyvanix.Client.Win;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Crypto;
using Cyvanix.Client.Win.ViewModels;
using Cyvanix.Client.Win.Xmpp;
using Xunit;

namespace Kript.Tests
{
	/// <summary>
	/// Contacts and chats between two accounts over the chat server (the prosody that
	/// stubs/api_server.py starts), through the calls ContactsPanelViewModel and ChatViewModel make.
	/// A's connection is opened as XmppManager.Connect opens it, B's through XmppManager itself.
	/// </summary>
	[Collection(ApiServerCollection.Name)]
	public class ChatServerTests : IDisposable
	{
		/// <summary>
		/// One deadline for a whole WaitFor call. The call may take many events before one matches,
		/// so this bounds the total wait, not each single take.
		/// </summary>
		private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

		private readonly TestScope _scope;
		private readonly XmppClientConnection _a;
		private readonly XmppClientConnection _b;
		private readonly Jid _jidA;
		private readonly Jid _jidB;
		/// <summary>
		/// Event handlers fill these queues from the connections' threads. BlockingCollection lets
		/// the test thread block until an event arrives, and events a wait does not match are
		/// consumed and lost.
		/// </summary>
		private readonly BlockingCollection<RosterItem> _rosterOfA = new BlockingCollection<RosterItem>();
		private readonly BlockingCollection<Presence> _presencesOfA = new BlockingCollection<Presence>();
		private readonly BlockingCollection<Presence> _presencesOfB = new BlockingCollection<Presence>();
		private readonly BlockingCollection<Message> _messagesOfB = new BlockingCollection<Message>();

		public ChatServerTests(ApiServerFixture api)
		{
			_scope = api.BeginTest();
			// Both OnLogin handlers add to this one queue. The final wait ignores the event itself
			// and re-checks both Authenticated flags, so it succeeds on whichever login comes
			// second.
			var logins = new BlockingCollection<object>();

			api.LogInNewUser("Ann", "Lee", "pw-a");
			// LogInNewUser leaves the new account's values in ApiClient.Instance.Auth. Each id is
			// therefore read right after its own login, before the next login changes Auth.
			string idA = ApiClient.Instance.Auth.CyvanixId;
			// The user and the resource are both the account id, the same shape XmppTests expects
			// from ToNicknameResource for a contact.
			_jidA = new Jid(idA, XmppManager.XmppServer, idA);
			// AutoRoster and AutoPresence make agsXMPP request the roster and send presence after
			// login. That is what feeds _rosterOfA and lets B see A online.
			_a = new XmppClientConnection(XmppManager.XmppServer, 5223) { UseSSL = true, AutoRoster = true, AutoPresence = true };
			_a.OnLogin += sender => logins.Add(sender);
			_a.OnRosterItem += (sender, item) => _rosterOfA.Add(item);
			_a.OnPresence += (sender, presence) => _presencesOfA.Add(presence);
			// The chat password is not the account password but the MD5 string of the session key
			// returned by the login.
			_a.Open(idA, Helper.GetMd5String(ApiClient.Instance.Auth.SessionKey), idA);

			api.LogInNewUser("Bob", "Ray", "pw-b");
			string idB = ApiClient.Instance.Auth.CyvanixId;
			_jidB = new Jid(idB, XmppManager.XmppServer, idB);
			XmppManager.Instance.Reset();
			_b = XmppManager.Instance.Connection;
			_b.OnLogin += sender => logins.Add(sender);
			_b.OnPresence += (sender, presence) => _presencesOfB.Add(presence);
			_b.OnMessage += (sender, message) => _messagesOfB.Add(message);
			XmppManager.Instance.Connect();

			// Fails after 20 seconds if either connection has not authenticated by then.
			Assert.True(WaitFor(logins, l => _a.Authenticated && _b.Authenticated), "Both accounts sign in to the chat server.");
		}

		public void Dispose()
		{
			// The connections are closed before the scope is disposed, so the scope restores Auth
			// and deletes the directory only after chat traffic has stopped.
			_a.Close();
			_b.Close();
			_scope.Dispose();
		}

		private static bool WaitFor<T>(BlockingCollection<T> events, Func<T, bool> match)
		{
			// Each TryTake gets only the time left until the deadline, clamped to zero once it has
			// passed. Fifteen seconds in, for example, the next take blocks at most five seconds,
			// and after the deadline it only polls.
			var deadline = DateTime.UtcNow + Timeout;
			T item;
			while (events.TryTake(out item, deadline > DateTime.UtcNow ? deadline - DateTime.UtcNow : TimeSpan.Zero))
				if (match(item))
					return true;
			return false;
		}

		/// <summary>
		/// Sends the full request-and-approve sequence: approve any pending request from jid, ask
		/// for jid's presence, add it to the roster under nickname, then send own presence again.
		/// The same call serves as both a request and an answer.
		/// </summary>
		private static void SendSubscription(XmppClientConnection xmpp, Jid jid, string nickname)
		{
			// ContactsPanelViewModel.SendSubscription and ApproveSubscription.
			xmpp.PresenceManager.ApproveSubscriptionRequest(jid);
			xmpp.PresenceManager.Subscribe(jid);
			xmpp.RosterManager.AddRosterItem(jid, nickname);
			xmpp.SendMyPresence();
		}

		[Fact]
		public void ContactAskedAndApprovedIsListedWithBothSubscriptionsAndShownOnline()
		{
			SendSubscription(_a, _jidB, "Bob Ray");

			Presence request = null;
			// The predicate stores each presence it looks at in request before testing it. On
			// success, request holds the subscribe from A, and B answers the exact JID the server
			// delivered.
			Assert.True(WaitFor(_presencesOfB, p => (request = p).Type == PresenceType.subscribe && p.From.BareEquals(_jidA)));
			SendSubscription(_b, request.From, "Ann Lee");

			// B's request back reaches A's request list, and A approves it the same way (prosody's
			// roster set drops the approval that A sent before B asked).
			Assert.True(WaitFor(_presencesOfA, p => (request = p).Type == PresenceType.subscribe && p.From.BareEquals(_jidB)));
			SendSubscription(_a, request.From, "Bob Ray");

			// A roster push with Subscription both means each side is now subscribed to the
			// other's presence.
			Assert.True(WaitFor(_rosterOfA, i => i.Jid.BareEquals(_jidB) && i.Subscription == SubscriptionType.both));
			Assert.True(WaitFor(_presencesOfA, p => p.From.BareEquals(_jidB) && p.Type == PresenceType.available));
		}

		[Fact]
		public void MessageEncryptedForTheContactArrivesAndIsDecryptedBackToTheText()
		{
			// B's key pair, sent to the key server as KeysPanelViewModel.GenerateKeys does.
			_scope.GenerateKeys("pw-b");
			// GenerateKeys reads the current Auth, which holds B's id after the constructor. The
			// keys therefore land in B's folder before the public key is uploaded.
			Assert.True(ApiClient.Instance.SksSave(File.ReadAllText(_jidB.User + "/keys/latest.public")).Succeed);

			// ChatViewModel.SendMessage with ContactInfoViewModel.PublicKey.
			CyvanixKeyStore.Current.SavePublicKeyToStore(_jidB.User, Encoding.UTF8.GetString(ApiClient.Instance.SksGet(_jidB.User)));
			string text = "Meet at noon " + Guid.NewGuid();
			var sent = new Message(_jidB.ToEmptyResource(), _a.MyJID.ToEmptyResource(), PgpHelper.EncryptToArmoredMessage(text, CyvanixKeyStore.Current.GetPublicKey(_jidB.User)));
			// A random Id lets the wait pick out this message among anything else B receives.
			sent.Id = Guid.NewGuid().ToString();
			sent.Type = MessageType.chat;
			_a.Send(sent);

			Message received = null;
			Assert.True(WaitFor(_messagesOfB, m => (received = m).Id == sent.Id));
			Assert.True(received.From.BareEquals(_jidA));

			// ContactsPanelViewModel.xmpp_OnMessage.
			var pubKeyData = PgpHelper.GetPgpPublicKeyEncryptedData(received.Body);
			Assert.True(CyvanixKeyStore.Current.SecretKeyExists(pubKeyData.KeyId));
			// Auth still holds B's login password, "pw-b", which is also the password the key pair
			// was generated with. So the secret key opens with it.
			var privateKey = CyvanixKeyStore.Current.GetPrivateKey(pubKeyData.KeyId, ApiClient.Instance.Auth.Password);
			Assert.Equal(text, PgpHelper.DecryptFromArmoredMessage(received.Body, privateKey));
		}

		[Fact]
		public void InvitedContactOpeningTheGroupJoinsTheRoomAndGetsItsMessages()
		{
			// ContactsPanelViewModel.CreateGroup, with A's id as the nickname.
			var room = new Jid("room-" + Guid.NewGuid().ToString("N"), XmppManager.ConferenceXmppServer, _jidA.User);
			var mucOfA = new MucManager(_a);
			var created = new BlockingCollection<Presence>();
			// The grabber catches the first presence from the room, matched on the bare JID, and
			// then removes itself so it runs once. It adds the room to A's roster and accepts the
			// default configuration before signalling that the room exists.
			_a.PresenceGrabber.Add(room, new BareJidComparer(), (s, presence, o) =>
			{
				_a.PresenceGrabber.Remove(room);
				_a.RosterManager.AddRosterItem(room);
				mucOfA.AcceptDefaultConfiguration(room);
				created.Add(presence);
			}, null);
			// Joining comes after the grabber is registered, so the room's first reply cannot
			// arrive unseen.
			mucOfA.JoinRoom(room, _jidA.User);
			Assert.True(WaitFor(created, p => true));

			// CyvanixChatControl's drop of a contact on the group's chat.
			mucOfA.GrantMembership(room.ToNicknameResource(), _jidB.ToNicknameResource());
			mucOfA.Invite(_jidB.ToNicknameResource(), room.ToNicknameResource());
			Message invitation = null;
			// The invitation comes from the room's bare JID rather than from A, since the room
			// passes it on.
			Assert.True(WaitFor(_messagesOfB, m => (invitation = m).From.BareEquals(room)));
			Assert.Equal(_jidB.User, invitation.To.User);
			// The invite element sits one level down: it is the first child of the message's first
			// child element.
			Assert.IsType<Invite>(((Element)invitation).FirstChild.FirstChild);

			// ChatViewModel.ShowChatView when the group's chat is first shown.
			new ContactInfoViewModel { ContactJid = room.ToEmptyResource() }.EstablishGroupConnection();
			// This waits for B's own occupant presence in the room, whose resource is B's id as
			// nickname.
			Assert.True(WaitFor(_presencesOfB, p => p.From.BareEquals(room) && p.From.Resource == _jidB.User && p.Type == PresenceType.available));

			// ChatViewModel.SendMessage for a group.
			var sent = new Message(room.ToEmptyResource(), _a.MyJID.ToEmptyResource(), "Hello group " + Guid.NewGuid()) { Type = MessageType.groupchat };
			_a.Send(sent);
			Message received = null;
			// Matched by body, since the room rewrites From. The following asserts check that it
			// becomes the room with A's nickname as resource.
			Assert.True(WaitFor(_messagesOfB, m => (received = m).Body == sent.Body));
			Assert.True(received.From.BareEquals(room));
			Assert.Equal(_jidA.User, received.From.Resource);
		}
	}
}
