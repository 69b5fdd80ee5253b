/*
 * Extension methods on agsXMPP Jid values classify a JID as a group room by its server, rebuild it
 * with a nickname resource or with no resource, and compare bare forms case-insensitively.
 */
using System;
using agsXMPP;
using Cyvanix.Client.Win.Communication;

namespace Cyvanix.Client.Win.Xmpp
{
  public static class XmppExtensions
  {
    public static Jid ToNicknameResource(this Jid jid)
    {
      ArgumentChecker.NotNull(jid);

      // Rooms use the signed-in user's CyvanixId as the nickname, and direct chats reuse the
      // contact's user part.
      var resource = IsGroup(jid) ? ApiClient.Instance.Auth.CyvanixId : jid.User;

      return new Jid(jid.User, jid.Server, resource);
    }

    public static Jid ToEmptyResource(this Jid jid)
    {
      ArgumentChecker.NotNull(jid);
      return new Jid(jid.Bare);
    }

    public static bool IsGroup(this Jid jid)
    {
      ArgumentChecker.NotNull(jid);
      // The match ignores letter case, so a server name that differs only in case still counts as
      // a room.
      return jid.Server.Equals(XmppManager.ConferenceXmppServer, StringComparison.InvariantCultureIgnoreCase);
    }

    public static bool BareEquals(this Jid a, Jid b)
    {
      if ((object)a == null && (object)b == null)
        return true;

      // XOR is true when exactly one side is null, since the both-null case returned above.
      if ((object)a == null ^ (object)b == null)
        return false;

      return a.Bare.Equals(b.Bare, StringComparison.InvariantCultureIgnoreCase);
    }
  }
}
