/*
 * Checks the JID helpers in XmppExtensions with literal JIDs, without a server. IsGroup tells a
 * room on the conference server from a contact. ToNicknameResource gives the resource used as
 * nickname. BareEquals compares JIDs, nulls included.
 */
using System;
using agsXMPP;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Xmpp;
using Xunit;

namespace Kript.Tests
{
	/// <summary>
	/// Group chats and contacts: the JID rules in XmppExtensions that ContactsPanelViewModel and ChatViewModel use.
	/// </summary>
	public class XmppTests : IDisposable
	{
		/// <summary>
		/// The tests change the shared Auth.CyvanixId, and Dispose puts the saved value back.
		/// </summary>
		private readonly string _oldCyvanixId = ApiClient.Instance.Auth.CyvanixId;

		public void Dispose()
		{
			ApiClient.Instance.Auth.CyvanixId = _oldCyvanixId;
		}

		[Fact]
		public void RoomMadeByCreateGroupIsAGroupAndTakesTheOwnIdAsNickname()
		{
			ApiClient.Instance.Auth.CyvanixId = "40000001";
			// ContactsPanelViewModel.CreateGroup's room and AddContactViewModel's contact.
			var room = new Jid(string.Format("room-{0:yyyyMMdd-HHmmss-fff}", DateTime.Now), XmppManager.ConferenceXmppServer, ApiClient.Instance.Auth.CyvanixId);
			var contact = new Jid("40000002", XmppManager.XmppServer, "40000002");

			Assert.True(room.IsGroup());
			// The room is still a group with a different resource, while the contact on the chat
			// server is not.
			Assert.True(new Jid(room.Bare + "/40000002").IsGroup());
			Assert.False(contact.IsGroup());

			// The room comes out with resource 40000001, the signed-in id. The contact's bare JID
			// gets its own user part, 40000002, as resource.
			Assert.Equal(room.Bare + "/40000001", room.ToNicknameResource().ToString());
			Assert.Equal(contact.Bare + "/40000002", new Jid(contact.Bare).ToNicknameResource().ToString());
		}

		[Fact]
		public void BareEqualsIgnoresResourceAndCaseAndTakesNulls()
		{
			var contact = new Jid("40000002@xmpp.messaging.example/home");

			// Works on a null receiver: two nulls are equal, and a null on either side alone is
			// not.
			Assert.True(((Jid)null).BareEquals(null));
			Assert.False(contact.BareEquals(null));
			Assert.False(((Jid)null).BareEquals(contact));
			// The domain is compared without regard to case, and the resource is ignored.
			Assert.True(contact.BareEquals(new Jid("40000002@XMPP.Messaging.Example/work")));
			Assert.False(contact.BareEquals(new Jid("40000003@xmpp.messaging.example/home")));
		}
	}
}
