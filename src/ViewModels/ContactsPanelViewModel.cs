/*
 * Keeps the signed-in user's contact list, pending subscription requests and open chats in step
 * with an XMPP connection. StartXmppInteraction attaches handlers to the shared connection.
 * Presence and roster events become ContactInfoViewModel entries, which are added or updated in
 * Contacts or ContactsSubscribe. Incoming messages go to one ChatViewModel per bare JID, and are
 * PGP-decrypted when a matching secret key is stored. Collection changes are marshalled to the UI
 * dispatcher, and the chat map is shared between threads under _chatsSync. Commands bound in the
 * view add, rename, remove and chat with contacts and create group rooms, and each sends the
 * matching roster or presence requests.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Threading;
using agsXMPP;
using agsXMPP.Collections;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.iq.roster;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.OpenSsl;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Crypto;
using Cyvanix.Client.Win.Communication.Responses;
using Cyvanix.Client.Win.Controls;
using Cyvanix.Client.Win.Properties;
using Cyvanix.Client.Win.Sounds;
using Cyvanix.Client.Win.Views;
using Cyvanix.Client.Win.Xmpp;
using agsXMPP.protocol;
using agsXMPP.protocol.client;
using agsXMPP.protocol.x.muc;
using ICSharpCode.SharpZipLib.GZip;
using Org.BouncyCastle.Bcpg;
using System.Threading.Tasks;

namespace Cyvanix.Client.Win.ViewModels
{
    public class ContactsPanelViewModel : BasePanelViewModel
    {
        /// <summary>
        /// Never negative: the setter clamps any value below one to zero.
        /// </summary>
        private int _unreadDialogs;
        public int UnreadDialogs
        {
            get { return _unreadDialogs; }
            set
            {
                // Negative input is stored as zero, so decrementing past zero stays at 0. For
                // example, setting -1 stores 0 and clears the overlay.
                _unreadDialogs = (value > 0) ? value : 0;
                // The overlay update is queued on the UI thread and reads UnreadDialogs when it
                // runs, not when it is queued. So a later set that runs first is still reflected
                // correctly.
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    // Zero clears the taskbar overlay; any other count is shown as its decimal
                    // text.
                    if (UnreadDialogs == 0) ((MainWindow) App.Current.MainWindow).SetTaskbarOverlayText(null);
                    else ((MainWindow) App.Current.MainWindow).SetTaskbarOverlayText(UnreadDialogs.ToString());
                });
                OnPropertyChanged(() => UnreadDialogs);
            }
        }

        /// <summary>
        /// Confirmed and waiting contacts shown in the panel. It is only mutated on the UI
        /// dispatcher, apart from the direct Add in CreateGroup.
        /// </summary>
        private ObservableCollection<ContactInfoViewModel> _contacts;
        public ObservableCollection<ContactInfoViewModel> Contacts
        {
            get { return _contacts; }
            set
            {
                _contacts = value;
                OnPropertyChanged(() => Contacts);
            }
        }

        /// <summary>
        /// Incoming subscription requests that have not yet been approved or refused, kept apart
        /// from Contacts.
        /// </summary>
        private ObservableCollection<ContactInfoViewModel> _contactsSubscribe;
        public ObservableCollection<ContactInfoViewModel> ContactsSubscribe
        {
            get { return _contactsSubscribe; }
            set
            {
                _contactsSubscribe = value;
                OnPropertyChanged(() => ContactsSubscribe);
            }
        }

        /// <summary>
        /// Entry for the signed-in user. It starts with the nickname "Me", and the background
        /// lookup in the constructor replaces it with the API name.
        /// </summary>
        private ContactInfoViewModel _self;
        public ContactInfoViewModel Self
        {
            get { return _self; }
            set
            {
                _self = value;
                OnPropertyChanged(() => Self);
            }
        }

        /// <summary>
        /// Guards _chats. Every reader and writer of the map takes this lock before checking or
        /// adding a key.
        /// </summary>
        private object _chatsSync = new object();
        /// <summary>
        /// Open chats keyed by bare JID. The default string comparer is case-sensitive, unlike the
        /// case-insensitive match used by FindContactInfo.
        /// </summary>
        private Dictionary<String, ChatViewModel> _chats = new Dictionary<string, ChatViewModel>();

        public void AddOrUpdateContactInfo(ObservableCollection<ContactInfoViewModel> collection, ContactInfoViewModel info)
        {
            // The caller's frame is captured before the hop to the dispatcher, so a wrapped
            // failure can still point at the code that called this method.
            var callingFrame = Logger.GetStackFrame(1);
            // Dispatcher.Invoke blocks until the UI thread has run the update, so callers on XMPP
            // threads see the collection already changed when this returns.
            Application.Current.Dispatcher.Invoke(() => Helper.TryCatchWrap<CyvanixException>(() =>
            {
                // Matching is by bare JID, ignoring case. This keeps at most one entry per bare
                // JID, which the SingleOrDefault lookup relies on.
                var contactInfo = FindContactInfo(collection, info.ContactJid.Bare);
                if (contactInfo != null)
                {
                    // An existing entry keeps its identity and takes the new values, so any
                    // bindings and chats that hold it stay attached.
                    contactInfo.UpdateFrom(info);
                    contactInfo.ApplyGroupSpecialValues();
                }
                else
                {
                    // The incoming object itself is inserted, not a copy.
                    collection.Add(info);
                    info.ApplyGroupSpecialValues();
                }
            }, callingFrame));
        }

        /// <summary>
        /// Regroups Contacts into online, then do-not-disturb, then everything else, keeping the
        /// existing order inside each group. For example, [A offline, B online, C dnd, D online]
        /// becomes [B, D, C, A].
        /// </summary>
        public void ReorderContacts()
        {
            var callingFrame = Logger.GetStackFrame(1);
            Application.Current.Dispatcher.Invoke(() => Helper.TryCatchLog(() =>
            {
                var sortedContacts = new List<ContactInfoViewModel>();
                sortedContacts.AddRange(Contacts.Where(c => c.ContactState == ContactState.Online));
                sortedContacts.AddRange(Contacts.Where(c => c.ContactState == ContactState.Dnd));
                // This third group also catches a null ContactState, as set for roster items of
                // subscription "both".
                sortedContacts.AddRange(
                    Contacts.Where(c => c.ContactState != ContactState.Online && c.ContactState != ContactState.Dnd));
                // The collection is cleared and refilled in place rather than replaced, so views
                // bound to the same ObservableCollection instance stay bound.
                Contacts.Clear();
                foreach (var ci in sortedContacts)
                    Contacts.Add(ci);
            }, callingFrame));
        }

        public void RemoveContactInfo(ObservableCollection<ContactInfoViewModel> collection, String bareJid)
        {
            var callingFrame = Logger.GetStackFrame(1);
            Application.Current.Dispatcher.Invoke(() => Helper.TryCatchWrap<CyvanixException>(() =>
            {
                // A JID with no matching entry leaves the collection unchanged.
                var contactInfo = FindContactInfo(collection, bareJid);
                if (contactInfo != null)
                {
                    collection.Remove(contactInfo);
                }
            }));
        }

        /// <summary>
        /// Case-insensitive search on bare JID. SingleOrDefault returns null when nothing matches,
        /// and throws if two entries share a bare JID.
        /// </summary>
        public ContactInfoViewModel FindContactInfo(ObservableCollection<ContactInfoViewModel> collection, String bareJid)
        {
            return Helper.TryCatchWrap<CyvanixException, ContactInfoViewModel>(() => collection.SingleOrDefault(c => bareJid.Equals(c.ContactJid.Bare, StringComparison.InvariantCultureIgnoreCase)));
        }

        /// <summary>
        /// Searches Contacts first and falls back to the pending requests. A JID present in both
        /// therefore resolves to the Contacts entry.
        /// </summary>
        public ContactInfoViewModel FindContactInfo(String bareJid)
        {
            return Helper.TryCatchWrap<CyvanixException, ContactInfoViewModel>(
                () => FindContactInfo(Contacts, bareJid) ?? FindContactInfo(ContactsSubscribe, bareJid));
        }

        /// <summary>
        /// Builds "first last" from the API and trims it. For example, first "Ada" with an empty
        /// last name gives "Ada". If the lookup does not succeed, the id itself is returned.
        /// </summary>
        public static String GetDefaultNickNameByCyvanixId(String cyvanixId)
        {
            return Helper.TryCatchWrap<CyvanixException, String>(() =>
            {
                var nameResponse = ApiClient.Instance.GetClientNameByCyvanixId(cyvanixId);
                return nameResponse.Succeed ? (nameResponse.data.firstName + " " + nameResponse.data.lastName).Trim() : cyvanixId;
            });
        }

        /// <summary>
        /// Accepts a pending request: approves it, subscribes back, and stores the nickname in the
        /// roster. It then re-announces presence and drops the entry from the pending list.
        /// </summary>
        public void ApproveSubscription(Jid jid, String nickname)
        {
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                // Approving alone only lets the contact see us; the Subscribe that follows asks to
                // see them too, aiming at a two-way subscription.
                XmppManager.Instance.Connection.PresenceManager.ApproveSubscriptionRequest(jid);
                XmppManager.Instance.Connection.PresenceManager.Subscribe(jid);
                XmppManager.Instance.Connection.RosterManager.AddRosterItem(jid, nickname);
                XmppManager.Instance.Connection.SendMyPresence();
                RemoveContactInfo(ContactsSubscribe, jid.Bare);
            });
        }

        /// <summary>
        /// Declines a pending request, removes any subscription and roster item for the JID, and
        /// then drops the pending entry.
        /// </summary>
        public void RefuseSubscription(Jid jid)
        {
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                XmppManager.Instance.Connection.PresenceManager.RefuseSubscriptionRequest(jid);
                XmppManager.Instance.Connection.PresenceManager.Unsubscribe(jid);
                XmppManager.Instance.Connection.RosterManager.RemoveRosterItem(jid);
                XmppManager.Instance.Connection.SendMyPresence();
                RemoveContactInfo(ContactsSubscribe, jid.Bare);
            });
        }

        /// <summary>
        /// Same roster and presence steps as ApproveSubscription, but it does not touch
        /// ContactsSubscribe. It is used for contacts the user adds, not for incoming requests.
        /// </summary>
        public void SendSubscription(Jid jid, String nickname)
        {
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                XmppManager.Instance.Connection.PresenceManager.ApproveSubscriptionRequest(jid);
                XmppManager.Instance.Connection.PresenceManager.Subscribe(jid);
                XmppManager.Instance.Connection.RosterManager.AddRosterItem(jid, nickname);
                XmppManager.Instance.Connection.SendMyPresence();
            });
        }

        public ContactsPanelViewModel()
        {
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                // The collections and Self are created before XMPP starts, because the event
                // handlers write into them as soon as events arrive.
                PanelName = "ContactsPanel";
                Contacts = new ObservableCollection<ContactInfoViewModel>();
                ContactsSubscribe = new ObservableCollection<ContactInfoViewModel>();
                // Self's JID uses the CyvanixId both as the user part and as the resource on the
                // XMPP server.
                Self = new ContactInfoViewModel
                {
                    ContactJid = new Jid(ApiClient.Instance.Auth.CyvanixId, XmppManager.XmppServer, ApiClient.Instance.Auth.CyvanixId),
                    ContactsPanelViewModel = this,
                    CyvanixId = ApiClient.Instance.Auth.CyvanixId,
                    Nickname = "Me"
                };

                // Only when DisableXmppRequiresVpn is set does construction wire the handlers and
                // connect. The handlers are attached before Connect, so login and roster events
                // are not missed.
                if (App.Current.Options.DisableXmppRequiresVpn)
                {
                    StartXmppInteraction();
                    XmppManager.Instance.Connect();
                }
            });
            // The display-name lookup is an API call, so it runs off the UI thread. Until it
            // finishes, Self keeps the nickname "Me".
            Task.Factory.StartNew(() => Helper.TryCatchLog(() =>
                                                        {
                                                            Self.Nickname = GetDefaultNickNameByCyvanixId(ApiClient.Instance.Auth.CyvanixId);
                                                        }));
        }

        /// <summary>
        /// Handles every incoming message. A group invitation addressed to the user becomes a
        /// popup. Any other message with a body is routed to its chat, decrypted when possible,
        /// stored and counted as unread.
        /// </summary>
        internal void xmpp_OnMessage(Object sender, Message message)
        {
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                // Facebook senders are dropped unless they are app users.
                if (message.From.Server.EndsWith("facebook.com") && !FacebookXmppManager.Instance.IsAppUser(message.From)) return;

                var xmpp = XmppManager.Instance.Connection;
                Logger.Log("OnMessge {0}\n{1}\n{2}", message.Type, message.Body, message.InnerXml);

                Invite inv = MessageToInvite(message);
                // Only invitations addressed to the own id raise the popup. A room forwards them
                // addressed to the invitee, and their body, for older clients, does not reach the
                // chat below.
                if (inv != null && message.To.User.Equals(ApiClient.Instance.Auth.CyvanixId, StringComparison.InvariantCultureIgnoreCase))
                {
                    // The click handler below is the only path that joins the group. The room name
                    // shown is the user part of the sender's JID.
                    PopupManager.Main.Popup(
                        String.Format("Would you like to join the group '{0}'?" + Environment.NewLine +
                            "Click this message to join." + Environment.NewLine +
                            "Close this message to decline invitation.", message.From.User), -1, PopupImages.Information,
                        (popup, __) =>
                        {
                            // Joins under the own id as nickname, then sends a MUC presence (a
                            // presence carrying an empty muc element) to the room's nickname JID,
                            // as XEP-0045 uses for entering a room.
                            XmppManager.Instance.MucManager.JoinRoom(message.From.ToNicknameResource(), ApiClient.Instance.Auth.CyvanixId);
                            Presence p = new Presence();
                            p.Id = Guid.NewGuid().ToString();
                            p.From = XmppManager.Instance.Connection.MyJID;
                            p.To = message.From.ToNicknameResource();
                            p.Type = PresenceType.available;
                            p.Status = "online";
                            p.AddChild(new Muc());
                            XmppManager.Instance.Connection.Send(p);

                            // The room is stored in the roster so it appears alongside the
                            // contacts.
                            XmppManager.Instance.Connection.RosterManager.AddRosterItem(message.From);

                            // A groupchat message from the user announces the acceptance to the
                            // room.
                            xmpp.Send(new Message
                            {
                                From = XmppManager.Instance.Connection.MyJID,
                                To = message.From,
                                Type = MessageType.groupchat,
                                Body = "Hi! I've accepted the invitation.",
                                Id = Guid.NewGuid().ToString()
                            });
                            PopupManager.Main.Popup(
                                String.Format("You have accepted the invitation to the group '{0}'.", message.From.User),
                                5000, PopupImages.Information, headerText: "Invitation accepted");
                            // The invitation popup is removed only after the join steps have been
                            // sent.
                            PopupManager.Main.RemovePopup(popup);
                        }, headerText: "Group invitation");
                }
                else if (message.Body != null)
                {
                    ChatViewModel chatViewModel = null;
                    // The lock keeps one ChatViewModel per bare JID across threads. The whole
                    // get-or-create runs on the UI thread, where the other users of the lock run,
                    // so this thread never holds the lock while it waits for the UI thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        lock (_chatsSync)
                        {
                            if (_chats.ContainsKey(message.From.Bare))
                            {
                                chatViewModel = _chats[message.From.Bare];
                            }
                            else
                            {
                                // A sender that is neither a contact nor a pending request gets
                                // an entry of its own for the chat.
                                chatViewModel = new ChatViewModel
                                {
                                    ContactsPanelViewModel = this,
                                    RecipientInfo = FindContactInfo(message.From.Bare) ?? new ContactInfoViewModel
                                    {
                                        ContactsPanelViewModel = this,
                                        ContactJid = message.From.ToEmptyResource(),
                                        CyvanixId = "<NA>"
                                    },
                                    Messages = new ObservableCollection<ChatMessage>()
                                };
                                // The link back from the contact entry lets the contact's view
                                // find its open chat.
                                chatViewModel.RecipientInfo.ChatViewModel = chatViewModel;
                                _chats.Add(message.From.Bare, chatViewModel);
                            }
                        }
                    });

                    // The chat is opened before decryption, so the view exists when AddMessage
                    // delivers the message.
                    chatViewModel.ShowChatView(false);
                    Helper.TryCatchLog(() => 
                    { 
                        // Facebook bodies arrive Base64-encoded and are decoded before being read
                        // as PGP data.
                        if (chatViewModel.RecipientInfo.IsFb)
                            message.Body = message.Body.FromBase64String();
                        // The key id comes from the public-key-encrypted packet. Only a body whose
                        // key id has a stored secret key is decrypted; any other body is passed on
                        // unchanged.
                        var pubKeyData = PgpHelper.GetPgpPublicKeyEncryptedData(message.Body);
                        if (CyvanixKeyStore.Current.SecretKeyExists(pubKeyData.KeyId))
                        {
                            // A key that needs a password is unlocked with the account password;
                            // otherwise the key is loaded without it.
                            var pk = CyvanixKeyStore.Current.PrivateKeyRequiresPassword(pubKeyData.KeyId) ?
                                CyvanixKeyStore.Current.GetPrivateKey(pubKeyData.KeyId, ApiClient.Instance.Auth.Password) :
                                CyvanixKeyStore.Current.GetPrivateKey(pubKeyData.KeyId, "");
                            message.Body = PgpHelper.DecryptFromArmoredMessage(message.Body, pk);
                        }
                    });

                    // Whether the message is written to history follows the user's SaveChatHistory
                    // setting.
                    chatViewModel.AddMessage(message, Settings.User.SaveChatHistory);
                    // The unread count and the sound are raised for every routed message with a
                    // body, whether or not it was decrypted.
                    chatViewModel.UnreadMessages++;
                    SoundNotification.Instance.MessageReceived();
                }
            });
        }

        /// <summary>
        /// Returns the grandchild element as an Invite, as in a MUC user extension wrapping an
        /// invite. Any exception, for example on a message without a child element, yields null, as
        /// does a grandchild of another type.
        /// </summary>
        Invite MessageToInvite(Message message)
        {
            try 
            {
                return message.FirstChild.FirstChild as Invite;
            }
            catch 
            {
                return null;
            }
        }

        public void StartXmppInteraction()
        {
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                var xmpp = XmppManager.Instance.Connection;
                // handlers
                xmpp.OnMessage += xmpp_OnMessage;
                xmpp.OnPresence += xmpp_OnPresence;
                xmpp.OnRosterItem += xmpp_OnRosterItem;
                xmpp.OnIq += (sender, iq) =>
                {
                    Logger.Log("OnIq");
                };
                // After login the own presence is sent, which also makes the server deliver
                // contacts' presence.
                xmpp.OnLogin += delegate(object sender)
                {
                    Logger.Log("OnLogin");
                    xmpp.SendMyPresence();
                };
                xmpp.OnRosterStart += delegate(object sender)
                {
                    Logger.Log("OnRosterStart");
                };
                xmpp.OnRosterEnd += delegate(object sender)
                {
                    Logger.Log("OnRosterEnd");
                };
                xmpp.OnXmppConnectionStateChanged += delegate(object sender, XmppConnectionState xmppConnectionState)
                {
                    Logger.Log("OnXmppConnectionStateChanged {0}", xmppConnectionState);
                };
                // Outgoing SASL auth and response elements carry credentials, so they are replaced
                // by a placeholder in the log. Everything else is logged as written.
                xmpp.OnWriteXml += delegate(object _, String xml)
                {
                    var isCredential = xml != null && (xml.Contains("<auth") || xml.Contains("<response"));
                    Logger.Log("OnWriteXml :::: {0}", isCredential ? "<credentials not logged>" : xml);
                };
                xmpp.OnReadXml += delegate(object _, String xml)
                {
                    Logger.Log("OnReadXml :::: {0}", xml);
                };
                xmpp.OnError += delegate(object sender, Exception exception)
                {
                    Logger.Log("OnError {0}", exception);
                };
                xmpp.OnAuthError += delegate(object sender, Element element)
                {
                    Logger.Log("OnAuthError {0}", element.InnerXml);
                };
            });
        }

        /// <summary>
        /// Resets the shared connection, then queues a pass on the UI thread that marks every
        /// contact and pending request offline.
        /// </summary>
        public void StopXmppInteraction()
        {
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                XmppManager.Instance.Reset();
                // BeginInvoke does not wait, so the offline marking may finish after this method
                // returns.
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    foreach (var contact in _contacts)
                    {
                        contact.ContactState = ContactState.Offline;
                    }
                    foreach (var contactSubscribe in _contactsSubscribe)
                    {
                        contactSubscribe.ContactState = ContactState.Offline;
                    }
                });
            });
        }
        
        /// <summary>
        /// Maps a roster push to the contact list by subscription type. Every case except remove
        /// adds or updates the entry in Contacts and re-sorts.
        /// </summary>
        private void xmpp_OnRosterItem(Object sender, RosterItem rosterItem)
        {
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                var xmpp = XmppManager.Instance.Connection;
                Logger.Log("OnRosterItem {0} {1}", rosterItem.Jid.Bare , rosterItem.Subscription);
                // A fresh entry carries the roster name and JID. Whether it replaces or updates an
                // existing entry is decided in AddOrUpdateContactInfo.
                var contactInfo = new ContactInfoViewModel
                {
                    ContactsPanelViewModel = this,
                    ContactJid = rosterItem.Jid,
                    ContactState = null,
                    Nickname = rosterItem.Name,
                    CyvanixId = "<NA>"
                };
                switch (rosterItem.Subscription)
                {
                    case SubscriptionType.both:
                        AddOrUpdateContactInfo(Contacts, contactInfo);
                        ReorderContacts();
                        break;
                    // One-way or absent subscriptions are shown offline and flagged as waiting, so
                    // they stay in Contacts with a pending mark.
                    case SubscriptionType.to:
                    case SubscriptionType.from:
                        contactInfo.ContactState = ContactState.Offline;
                        contactInfo.IsWaitingForApproval = true;
                        AddOrUpdateContactInfo(Contacts, contactInfo);
                        ReorderContacts();
                        break;
                    case SubscriptionType.none:
                        contactInfo.ContactState = ContactState.Offline;
                        contactInfo.IsWaitingForApproval = true;
                        AddOrUpdateContactInfo(Contacts, contactInfo);
                        ReorderContacts();
                        break;
                    // A removal pushed by the server. Either the other side ended the
                    // subscription, or RemoveAndUnsubscribe sent it; the manual-deletion flag
                    // tells the two apart.
                    case SubscriptionType.remove:
                        var delete = false;
                        // The lookup and the question run on the UI thread, and Invoke waits for
                        // the answer before delete is read below.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var existingContact = FindContactInfo(rosterItem.Jid.Bare);
                            delete = existingContact != null;
                            // Entries the user deleted by hand are removed without asking. Others
                            // are removed only if the user answers Yes, and a JID not in either
                            // list is never removed.
                            if (delete && !existingContact.IsManuallyDeleted)
                                delete =
                                    CustomMessageBox.Show(String.Format("The contact {0} removed you from his contact list." + Environment.NewLine +
                                        "Do you wish to delete this contact from your contact list also?", rosterItem.Jid), "Contact removed.", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                        });
                        if (delete)
                        {
                            // The entry is removed from the roster and from both local lists, so
                            // no stale pending request remains either.
                            xmpp.RosterManager.RemoveRosterItem(rosterItem.Jid);
                            RemoveContactInfo(Contacts, rosterItem.Jid.Bare);
                            RemoveContactInfo(ContactsSubscribe, rosterItem.Jid.Bare);
                        }
                        break;
                    default:
                        Logger.Log("Unknown SubscriptionType");
                        break;
                }
            });
        }

        /// <summary>
        /// Maps presence stanzas to contact state. Group (room) presences are ignored here.
        /// Unavailable and invisible only change entries already in Contacts.
        /// </summary>
        private void xmpp_OnPresence(Object sender, Presence presence)
        {
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                if (presence.From.IsGroup()) return;
                Logger.Log("OnPresence {0} {1} {2}", presence.From.Bare, presence.Type, presence.Show);
                // Each stanza starts from an offline entry with the sender's full JID. Matching
                // against existing entries still uses the bare JID.
                var contactInfo = new ContactInfoViewModel
                {
                    ContactsPanelViewModel = this,
                    ContactJid = presence.From,
                    ContactState = ContactState.Offline,
                    CyvanixId = "<NA>"
                };
                switch (presence.Type)
                {
                    case PresenceType.available:
                        // An available presence with show "dnd" maps to Dnd; any other show value,
                        // including none, maps to Online.
                        contactInfo.ContactState = (presence.Show == ShowType.dnd) ? ContactState.Dnd : ContactState.Online;
                        AddOrUpdateContactInfo(Contacts, contactInfo);
                        ReorderContacts();
                        break;
                    case PresenceType.subscribe:
                        // The user part of the JID is treated as the CyvanixId for the name
                        // lookup. Requests go only to the pending list, not to Contacts.
                        contactInfo.Nickname = ContactsPanelViewModel.GetDefaultNickNameByCyvanixId(contactInfo.ContactJid.User);
                        // The lookup runs synchronously on the thread that raised the event,
                        // before the entry is stored.
                        AddOrUpdateContactInfo(ContactsSubscribe, contactInfo);
                        break;
                    case PresenceType.subscribed:
                        break;
                    case PresenceType.unavailable:
                        // A contact not yet in Contacts is not created by an unavailable presence.
                        var contact = FindContactInfo(Contacts, presence.From.Bare);
                        if (contact != null)
                        {
                            contact.ContactState = ContactState.Offline;
                            contact.ApplyGroupSpecialValues();
                            ReorderContacts();
                        }
                        break;
                    case PresenceType.unsubscribe:
                        break;
                    case PresenceType.unsubscribed:
                        break;
                    case PresenceType.invisible:
                        var invisibleContact = FindContactInfo(Contacts, presence.From.Bare);
                        if (invisibleContact != null)
                        {
                            invisibleContact.ContactState = ContactState.Offline;
                            invisibleContact.ApplyGroupSpecialValues();
                            ReorderContacts();
                        }
                        break;
                    default:
                        Logger.Log("Unknown PresenceType");
                        break;
                }
            });
        }

        RelayCommand _addContactCommand;
        public RelayCommand AddContactCommand
        {
            // Created on first access and then reused, so bindings always get the same command
            // instance.
            get { return _addContactCommand ?? (_addContactCommand = new RelayCommand(AddContactDialog)); }
        }
        void AddContactDialog()
        {
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                var viewModel = new AddContactViewModel { ContactsPanelViewModel = this };
                var win = new AddContactWindow { DataContext = viewModel, Owner = Application.Current.MainWindow };
                // Closing is queued on the UI thread so the view model can ask for it from any
                // thread.
                viewModel.ClosingRequest += (a, __) => Application.Current.Dispatcher.BeginInvoke(win.Close);
                // ShowDialog blocks until the window closes, with the main window as owner.
                win.ShowDialog();
            });
        }

        RelayCommand<ContactInfoViewModel> _renameContactCommand;
        public RelayCommand<ContactInfoViewModel> RenameContactCommand
        {
            get { return _renameContactCommand ?? (_renameContactCommand = new RelayCommand<ContactInfoViewModel>(RenameContact)); }
        }

        public void RenameContact(ContactInfoViewModel civm)
        {
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                var win = new InputContactNicknameWindow();
                // A contact without a nickname gets the API display name as the suggested default.
                if (civm.Nickname != null)
                    win.DefaultNickname = civm.Nickname;
                else
                    win.DefaultNickname = GetDefaultNickNameByCyvanixId(civm.ContactJid.User);
                win.ShowDialog();
                // The roster is updated only when the dialog is confirmed. Cancelling leaves the
                // local name and the server untouched.
                if (win.OkClicked)
                {
                    civm.Nickname = win.EnteredNickname;
                    XmppManager.Instance.Connection.RosterManager.UpdateRosterItem(civm.ContactJid, civm.Nickname);
                }
            });
        }

        RelayCommand<ContactInfoViewModel> _removeContactCommand;
        public RelayCommand<ContactInfoViewModel> RemoveContactCommand
        {
            get { return _removeContactCommand ?? (_removeContactCommand = new RelayCommand<ContactInfoViewModel>(RemoveAndUnsubscribe)); }
        }

        /// <summary>
        /// After confirmation, the flag is set before any request is sent. That way, when the
        /// server's remove push reaches xmpp_OnRosterItem, the entry is dropped from both lists
        /// without a second question.
        /// </summary>
        private void RemoveAndUnsubscribe(ContactInfoViewModel civm)
        {
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                if (CustomMessageBox.Show(String.Format("Do you want to delete the contact '{0}'?", civm.DisplayName), "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question)
                            == MessageBoxResult.Yes)
                {
                    civm.IsManuallyDeleted = true;

                    var xmpp = XmppManager.Instance.Connection;
                    // Refuse, unsubscribe and roster removal together end the subscription in both
                    // directions and delete the roster item.
                    xmpp.PresenceManager.RefuseSubscriptionRequest(civm.ContactJid);
                    xmpp.PresenceManager.Unsubscribe(civm.ContactJid);
                    xmpp.RosterManager.RemoveRosterItem(civm.ContactJid);
                }
            });
        }

        RelayCommand _createGroupCommand;
        public RelayCommand CreateGroupCommand
        {
            get { return _createGroupCommand ?? (_createGroupCommand = new RelayCommand(CreateGroup)); }
        }
        /// <summary>
        /// Creates a room on the conference server, adds it to Contacts as online, joins it under
        /// the own id, and opens its chat.
        /// </summary>
        void CreateGroup()
        {
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                // The room name comes from the local time to the millisecond, so two groups
                // created in a row get different room JIDs. The resource is the own id.
                var roomJid = new Jid(string.Format("room-{0:yyyyMMdd-HHmmss-fff}",DateTime.Now), XmppManager.ConferenceXmppServer, ApiClient.Instance.Auth.CyvanixId);
                var civm = new ContactInfoViewModel
                {
                    ContactJid = roomJid,
                    ContactsPanelViewModel = PanelNavigator.Instance.ContactsPanelViewModel,
                    ContactState = ContactState.Online
                };
                // The entry is added directly, without AddOrUpdateContactInfo. The room name comes
                // from the current time, so the entry is expected to be new.
                Contacts.Add(civm);

                var xmpp = XmppManager.Instance.Connection;
                var mucm = XmppManager.Instance.MucManager;

                // Runs when the room answers with a presence. It removes itself from the grabber
                // so it fires once, adds the room to the roster, and accepts the default room
                // configuration so the room can be used.
                var presenceCB = new PresenceCB((s, presence, o) =>
                {
                    if (presence.From.BareEquals(roomJid))
                    {
                        xmpp.PresenceGrabber.Remove(roomJid);
                        xmpp.RosterManager.AddRosterItem(roomJid);
                        mucm.AcceptDefaultConfiguration(roomJid);
                    }
                });
                // The grabber is registered before JoinRoom, so the room's reply presence cannot
                // arrive before there is a callback for it. BareJidComparer matches any resource
                // of the room JID.
                xmpp.PresenceGrabber.Add(roomJid, new BareJidComparer(), presenceCB, null);
                mucm.JoinRoom(roomJid, ApiClient.Instance.Auth.CyvanixId);

                ChatViewModel chatViewModel = null;
                lock (_chatsSync)
                {
                    if (_chats.ContainsKey(civm.ContactJid.Bare))
                    {
                        chatViewModel = _chats[civm.ContactJid.Bare];
                    }
                    else
                    {
                        // The ChatViewModel is built on the UI thread while the lock is held, and
                        // the map entry is added after Invoke returns.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            chatViewModel = new ChatViewModel
                            {
                                ContactsPanelViewModel = this,
                                RecipientInfo = civm,
                                Messages = new ObservableCollection<ChatMessage>()
                            };
                            chatViewModel.RecipientInfo.ChatViewModel = chatViewModel;
                        });
                        _chats.Add(civm.ContactJid.Bare, chatViewModel);
                    }
                }

                // A newly created or existing chat is shown with true, as StartChatTo does, unlike
                // the false used for incoming messages.
                chatViewModel.ShowChatView(true);
            });
        }

        public RelayCommand<ContactInfoViewModel> StartChatCommand
        {
            get { return _startChatCommand ?? (_startChatCommand = new RelayCommand<ContactInfoViewModel>((ContactInfoViewModel civm) => StartChatTo(civm))); }
        }

        RelayCommand<ContactInfoViewModel> _startChatCommand;

        /// <summary>
        /// Opens the chat for a contact, reusing the ChatViewModel already mapped to its bare JID
        /// or creating and registering one.
        /// </summary>
        public void StartChatTo(ContactInfoViewModel civm)
        {
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                ChatViewModel chatViewModel = null;
                lock (_chatsSync)
                {
                    if (_chats.ContainsKey(civm.ContactJid.Bare))
                    {
                        chatViewModel = _chats[civm.ContactJid.Bare];
                    }
                    else
                    {
                        // Invoke waits for construction, so chatViewModel is set before it is
                        // stored in _chats.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            chatViewModel = new ChatViewModel
                            {
                                ContactsPanelViewModel = this,
                                RecipientInfo = civm,
                                Messages = new ObservableCollection<ChatMessage>()
                            };
                            chatViewModel.RecipientInfo.ChatViewModel = chatViewModel;
                        });
                        _chats.Add(civm.ContactJid.Bare, chatViewModel);
                    }
                }

                chatViewModel.ShowChatView(true);
            });
        }

        /// <summary>
        /// Applies the same overlay rule as the UnreadDialogs setter, but on the calling thread
        /// rather than through the dispatcher.
        /// </summary>
        void OnUnreadMessagesChanged()
        {
            if (UnreadDialogs == 0) ((MainWindow) App.Current.MainWindow).SetTaskbarOverlayText(null);
            else ((MainWindow) App.Current.MainWindow).SetTaskbarOverlayText(UnreadDialogs.ToString());
        }
    }
}
