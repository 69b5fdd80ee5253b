/*
 * Keeps one XMPP client connection to chat.facebook.com on port 5222 and passes its roster and
 * presence events to the contacts panel. Reset closes any earlier connection, builds a new one and
 * wires the handlers; Connect calls Reset and then opens the connection, so each Connect uses a
 * fresh object. The SASL handler switches to the X-FACEBOOK-PLATFORM mechanism with the access
 * token from the Facebook panel view model. Only JIDs whose user part, minus its first character,
 * appears in AppUsers reach the panel.
 */
using agsXMPP;
using agsXMPP.Sasl;
using agsXMPP.Sasl.Facebook;
using agsXMPP.protocol.sasl;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using Cyvanix.Client.Win.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Cyvanix.Client.Win.Xmpp
{
    /// <summary>
    /// Handles all communication with the Facebook chat XMPP server.
    /// </summary>
    public class FacebookXmppManager
    {

        #region Fields

        /// <summary>
        /// Reset connects to this host on port 5222.
        /// </summary>
        public const String XmppServer = "chat.facebook.com";

        #endregion Fields

        #region Singleton stuff

        /// <summary>
        /// Used with the lock in Instance for double-checked creation of the single manager.
        /// </summary>
        private static volatile FacebookXmppManager _instance;
        private static volatile object _classSyncRoot = new Object();

        #endregion Singleton stuff

        #region .ctor

        private FacebookXmppManager()
        {
            Reset();
        }

        public static FacebookXmppManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_classSyncRoot)
                        if (_instance == null) _instance = new FacebookXmppManager();
                }
                return _instance;
            }
        }

        #endregion .ctor

        #region Util

        /// <summary>
        /// Reset replaces this object each time, so a reference saved before Reset still points at
        /// the previous connection.
        /// </summary>
        public XmppClientConnection Connection { get; private set; }

        /// <summary>
        /// This must be assigned before roster or presence events arrive, because IsAppUser calls
        /// Contains on it.
        /// </summary>
        public HashSet<String> AppUsers { get; set; }

        public Jid MyFbJid
        {
            get
            {
                return new Jid("-" + PanelNavigator.Instance
                    .FacebookPanelViewModel.FbId + "@chat.facebook.com");
            }
        }

        #endregion Util

        #region Initialization

        /// <summary>
        /// The old connection is closed before the new one is created and wired, so only the new
        /// connection's events reach these handlers.
        /// </summary>
        public void Reset()
        {
            Helper.TryCatchLog(() =>
            {
                if (Connection != null) Connection.Close();
            });

            Helper.TryCatchWrap<XmppException>(() =>
            {
                // Prepare XMPP connection
                Connection = new XmppClientConnection(XmppServer, 5222);
                Connection.OnLogin += Connection_OnLogin;
                Connection.OnSaslStart += Connection_OnSaslStart;
                Connection.OnError += Connection_OnError;
                Connection.OnXmppConnectionStateChanged += Connection_OnXmppConnectionStateChanged;
                Connection.OnRosterItem += Connection_OnRosterItem;
                Connection.OnPresence += Connection_OnPresence;
                // Incoming chat messages go straight to the contacts panel view model.
                Connection.OnMessage += PanelNavigator.Instance.ContactsPanelViewModel.xmpp_OnMessage;
                // These let the library fetch the roster and send presence after login. The roster
                // fetch is what raises OnRosterItem.
                Connection.AutoRoster = true;
                Connection.AutoPresence = true;
            });
        }

        private void Connection_OnSaslStart(object sender, SaslEventArgs args)
        {
            // Turning off Auto stops the library from choosing a mechanism itself, so the
            // mechanism and token set here are used.
            args.Auto = false;
            args.Mechanism = Mechanism.GetMechanismName(MechanismType.X_FACEBOOK_PLATFORM);
            args.ExtentedData = new FacebookExtendedData
            {
                ApiKey = "YOUR_FACEBOOK_APP_ID",
                AccessToken = PanelNavigator.Instance.FacebookPanelViewModel.FB.AccessToken
            };
        }

        public bool IsAppUser(Jid jid)
        {
            return AppUsers.Contains(jid.User.Substring(1));
        }

        private void Connection_OnPresence(object sender, Presence pres)
        {
            if (IsAppUser(pres.From))
            {
                var contactsPanel = PanelNavigator.Instance.ContactsPanelViewModel;

                var ci = new ContactInfoViewModel
                {
                    ContactsPanelViewModel = contactsPanel,
                    ContactJid = pres.From,
                    ContactState = ContactState.Offline,
                    CyvanixId = "<N.A.>"
                };

                // Only the available type counts as Online; every other presence type gives
                // Offline.
                if (pres.Type == PresenceType.available)
                    ci.ContactState = ContactState.Online;
                else
                    ci.ContactState = ContactState.Offline;

                // Every presence builds a new view model, merged into Contacts by
                // AddOrUpdateContactInfo, and the list is then reordered.
                contactsPanel.AddOrUpdateContactInfo(contactsPanel.Contacts, ci);
                contactsPanel.ReorderContacts();
            }
        }

        private void Connection_OnRosterItem(object sender, RosterItem item)
        {
            if (IsAppUser(item.Jid))
            {

                var contactsPanel = PanelNavigator.Instance.ContactsPanelViewModel;

                // Roster items carry no state, so ContactState is null and only the nickname comes
                // from the roster.
                var ci = new ContactInfoViewModel
                {
                    ContactsPanelViewModel = contactsPanel,
                    ContactJid = item.Jid,
                    ContactState = null,
                    Nickname = item.Name,
                    CyvanixId = "<N.A.>"
                };

                contactsPanel.AddOrUpdateContactInfo(contactsPanel.Contacts, ci);
                contactsPanel.ReorderContacts();
            }
        }

        private void Connection_OnXmppConnectionStateChanged(object sender, XmppConnectionState state)
        {
            Logger.Log("FacebookConnection_OnXmppConnectionStateChanged ---- {0}", state);
        }

        private void Connection_OnError(object sender, Exception ex)
        {
            Logger.Log(ex);
        }

        #endregion Initialization

        #region Connection

        public void Connect()
        {

            Helper.TryCatchLog(() =>
                {
                    // Reset runs in its own wrapper, separate from Open, and gives Open a newly
                    // wired connection.
                    Reset();
                });

            Helper.TryCatchWrap<XmppException>(() =>
            {
                Connection.Open();
            });
        }

        private void Connection_OnLogin(object sender)
        {
            // When authenticated, it sends an available presence with show "chat" and status
            // "Online"; otherwise it only logs.
            if (Connection.Authenticated)
            {
                Presence p = new Presence(ShowType.chat, "Online")
                {
                    Type = PresenceType.available
                };
                Connection.Send(p);
            }
            else
            {
                Logger.Log("FAILED TO AUTH FB CHAT");
            }
        }

        #endregion Connection
    }
}
