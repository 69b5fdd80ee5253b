/*
 * Represents one roster entry, either a person or a group room, for data binding, and raises
 * change notifications whenever a stored value is set. The contact's public key is fetched on
 * first read through ApiClient and stored in CyvanixKeyStore, and PropertyList builds a cached set
 * of label/value rows from that key for the info window. Commands approve or refuse a pending
 * subscription through ContactsPanelViewModel or open the info dialog, and group entries can join
 * the room by sending presence. ContactJid must be set before IsGroup, IsFb, PublicKey or
 * PropertyList are read, and ContactsPanelViewModel must be set before the subscription commands
 * or ShowChat run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using agsXMPP;
using agsXMPP.protocol.client;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities.Encoders;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Crypto;
using Cyvanix.Client.Win.Views;
using Cyvanix.Client.Win.Xmpp;
using Muc = agsXMPP.protocol.x.muc;
using IQ = agsXMPP.protocol.client.IQ;

namespace Cyvanix.Client.Win.ViewModels
{
    public class ContactInfoViewModel : NotifyPropertyChangedBase
    {
        private ContactsPanelViewModel _contactsPanelViewModel;
        private ChatViewModel _chatViewModel;
        /// <summary>
        /// Volatile so that the unlocked null check in PublicKey sees a key written by another
        /// thread only once it is fully assigned.
        /// </summary>
        private volatile PgpPublicKey _publicKey;
        private readonly object _initPublicKeySync = new object();
        /// <summary>
        /// Null means "derive from the JID's server". Any set value overrides that derivation.
        /// </summary>
        private bool? _isGroup;
        private ObservableCollection<ContactInfoViewModel> _groupMembers;
        private Jid _contactJid;
        private string _nickname;
        private string _cyvanixId;
        private ContactState? _contactState;
        private bool _isManuallyDeleted;
        private bool _isWaitingForApproval;
        private RelayCommand _approveSubscriptionCommand;
        private RelayCommand _refuseSubscriptionCommand;
        /// <summary>
        /// Lock object for the lazy build of _propertyList. It is separate from _initPublicKeySync
        /// because building the list reads PublicKey, which takes that other lock.
        /// </summary>
        private volatile object _propertyListSync = new object();
        private IList<KeyValuePair<string, string>> _propertyList;
        private RelayCommand _getContactInfoCommand;

        public ContactsPanelViewModel ContactsPanelViewModel
        {
            get
            {
                return _contactsPanelViewModel;
            }

            set
            {
                _contactsPanelViewModel = value;
                OnPropertyChanged(() => ContactsPanelViewModel);
            }
        }

        public ChatViewModel ChatViewModel
        {
            get
            {
                return _chatViewModel;
            }

            set
            {
                _chatViewModel = value;
                OnPropertyChanged(() => ChatViewModel);
            }
        }

        /// <summary>
        /// Double-checked lazy fetch: only one thread runs the network lookup, and later reads skip
        /// the lock once _publicKey is set.
        /// </summary>
        public PgpPublicKey PublicKey {
            get {
                if (_publicKey == null) {
                    lock (_initPublicKeySync) {
                        if (_publicKey == null) {
                            Helper.TryCatchLog(delegate {
                                String cyvanixId;
                                if (IsFb) {
                                    cyvanixId = null;
                                    
                                    // The first character of the user part is dropped before the
                                    // lookup. If the lookup fails, cyvanixId stays null.
                                    var findRes = ApiClient.Instance.FindClientByFacebookId(ContactJid.User.Substring(1));

                                    if (findRes.Succeed) cyvanixId = findRes.data.cyvanixId;
                                } else {
                                    cyvanixId = ContactJid.User;
                                }
                                // The downloaded key text is saved to the key store first and then
                                // read back from it, so the returned key is the one the store
                                // parsed.
                                var keyBytes = ApiClient.Instance.SksGet(cyvanixId);
                                if (keyBytes != null) {
                                    string publicKey = Encoding.UTF8.GetString(keyBytes);
                                    CyvanixKeyStore.Current.SavePublicKeyToStore(cyvanixId, publicKey);
                                    _publicKey = CyvanixKeyStore.Current.GetPublicKey(cyvanixId);
                                } else {
                                    // The throw happens inside the delegate before _publicKey is
                                    // assigned, so the field stays null and a later read of
                                    // PublicKey runs the whole fetch again.
                                    throw new CyvanixException("Could not get the recipient public key.");
                                }
                            });
                        }
                    }
                }

                return _publicKey;
            }
            set
            {
                _publicKey = value;
            }
        }

        public bool IsGroup
        {
            get
            {
                // An explicit value from the setter wins. Otherwise the entry counts as a group
                // when its server equals XmppManager.ConferenceXmppServer, compared
                // case-insensitively.
                return _isGroup ?? ContactJid.Server.Equals(XmppManager.ConferenceXmppServer, StringComparison.InvariantCultureIgnoreCase);
            }

            set
            {
                _isGroup = value;
                OnPropertyChanged(() => IsGroup);
            }
        }
        public bool IsFb
        {
            get
            {
                // Decided only by the server suffix. A null JID gives false instead of throwing.
                return ContactJid != null && ContactJid.Server.EndsWith("facebook.com", StringComparison.InvariantCultureIgnoreCase);
            }
        }
        /// <summary>
        /// Normalises an entry after loading. Groups are forced online and never wait for approval.
        /// For other contacts the JID resource is set to the user part, for example user "alice"
        /// gets resource "alice", which mutates the existing Jid object.
        /// </summary>
        public void ApplyGroupSpecialValues()
        {
            if (IsGroup)
            {
                IsWaitingForApproval = false;
                ContactState = Cyvanix.Client.Win.ViewModels.ContactState.Online;
            }
            else
            {
                ContactJid.Resource = ContactJid.User;
            }
        }

        public ObservableCollection<ContactInfoViewModel> GroupMembers
        {
            get
            {
                // Created on first read, so bindings never see null unless null is assigned
                // through the setter.
                return _groupMembers ?? (_groupMembers = new ObservableCollection<ContactInfoViewModel>());
            }

            set
            {
                _groupMembers = value;
                OnPropertyChanged(() => GroupMembers);
            }
        }

        /// <summary>
        /// Joins the group room by sending available presence to the room address built by
        /// ToNicknameResource. A muc child holding a History built with 0 is attached. Non-group
        /// entries return without sending anything.
        /// </summary>
        public void EstablishGroupConnection()
        {
            Helper.TryCatchLog(delegate
            {
                if (!IsGroup) return;
                Presence join = new Presence {
                    From = XmppManager.Instance.Connection.MyJID,
                    To = ContactJid.ToNicknameResource(),
                    Type = PresenceType.available,
                    Id = Guid.NewGuid().ToString()
                };
                join.AddChild(new Muc.Muc { 
                    History = new Muc.History(0)
                });
                XmppManager.Instance.Connection.Send(join);
            });
        }

        public void UpdateGroupMembers()
        {
            Helper.TryCatchLog(delegate
            {
                if (!IsGroup) return;
                // A fresh GUID id lets IqGrabber match the room's reply to this request.
                var membersIq = new IQ(IqType.get, XmppManager.Instance.Connection.MyJID, ContactJid) { Id = Guid.NewGuid().ToString(), InnerXml = "<query xmlns='http://jabber.org/protocol/disco#info' node='x-roomuser-item'/>" };
                XmppManager.Instance.Connection.IqGrabber.SendIq(membersIq, (object _, IQ responseMembersIq, object __) =>
                {

                });
            });
        }

        public Jid ContactJid
        {
            get
            {
                return _contactJid;
            }

            set
            {
                // IsGroup, IsFb and DisplayName are derived from the JID, so their notifications
                // are raised here too. Without them, bindings would keep showing values computed
                // from the old JID.
                _contactJid = value;
                OnPropertyChanged(() => ContactJid);
                OnPropertyChanged(() => DisplayName);
                OnPropertyChanged(() => IsGroup);
                OnPropertyChanged(() => IsFb);
            }
        }

        public string Nickname
        {
            get
            {
                return _nickname;
            }

            set
            {
                _nickname = value;
                OnPropertyChanged(() => Nickname);
                OnPropertyChanged(() => DisplayName);
            }
        }

        public string DisplayName
        {
            get
            {
                // Fallback order is nickname, then JID user part, then the literal "<N/A>". A
                // nickname made only of whitespace counts as missing.
                if (!String.IsNullOrWhiteSpace(Nickname)) return Nickname;
                else if (ContactJid != null && !String.IsNullOrWhiteSpace(ContactJid.User)) return ContactJid.User;
                else return "<N/A>";
            }
        }

        public string CyvanixId
        {
            get
            {
                return _cyvanixId;
            }

            set
            {
                _cyvanixId = value;
                OnPropertyChanged(() => CyvanixId);
            }
        }

        public ContactState? ContactState
        {
            get
            {
                return _contactState;
            }

            set
            {
                _contactState = value;
                OnPropertyChanged(() => ContactState);
            }
        }

        public bool IsManuallyDeleted
        {
            get
            {
                return _isManuallyDeleted;
            }

            set
            {
                _isManuallyDeleted = value;
                OnPropertyChanged(() => IsManuallyDeleted);
            }
        }

        public bool IsWaitingForApproval
        {
            get
            {
                return _isWaitingForApproval;
            }

            set
            {
                _isWaitingForApproval = value;
                OnPropertyChanged(() => IsWaitingForApproval);
            }
        }

        public RelayCommand ApproveSubscriptionCommand
        {
            get
            {
                return _approveSubscriptionCommand ?? (_approveSubscriptionCommand = new RelayCommand(ApproveSubscription));
            }
        }

        /// <summary>
        /// Shows a modal dialog prefilled with the current nickname. Nothing changes unless OK is
        /// clicked.
        /// </summary>
        private void ApproveSubscription()
        {
            Helper.TryCatchWrap<CyvanixException>(delegate
            {
                InputContactNicknameWindow inputNicknameWindow = new InputContactNicknameWindow();
                inputNicknameWindow.DefaultNickname = Nickname;
                inputNicknameWindow.ShowDialog();
                if (inputNicknameWindow.OkClicked)
                {
                    // Nickname is assigned before the panel call so the panel receives the newly
                    // entered value rather than the old one.
                    Nickname = inputNicknameWindow.EnteredNickname;
                    ContactsPanelViewModel.ApproveSubscription(ContactJid, Nickname);
                    
                    // Cleared only after the panel call. If that call throws, the delegate exits
                    // first and the entry stays in its waiting state.
                    IsWaitingForApproval = false;
                }
            });
        }

        public RelayCommand RefuseSubscriptionCommand
        {
            get
            {
                return _refuseSubscriptionCommand ?? (_refuseSubscriptionCommand = new RelayCommand(RefuseSubscription));
            }
        }

        /// <summary>
        /// Refuses without any confirmation. As in approval, the waiting flag is cleared only if
        /// the panel call returns normally.
        /// </summary>
        private void RefuseSubscription()
        {
            Helper.TryCatchWrap<CyvanixException>(delegate
            {
                ContactsPanelViewModel.RefuseSubscription(ContactJid);
                IsWaitingForApproval = false;
            });
        }

        /// <summary>
        /// Built once and cached. Assigning null through the setter makes the next read rebuild the
        /// rows, including a fresh lookup of the ID.
        /// </summary>
        public IList<KeyValuePair<string, string>> PropertyList
        {
            get {
                if (_propertyList == null) {
                    lock (_propertyListSync) {
                        if (_propertyList == null) {
                            // Reading PublicKey here can trigger the network fetch and key store
                            // write on the first call.
                            PgpPublicKey pubKey = PublicKey;
                            // A ValidDays of zero or less means no expiry. Otherwise the expiry
                            // date is the creation time plus ValidDays, for example ValidDays 30
                            // shows the date 30 days after creation.
                            string expiresOn = (pubKey == null || pubKey.ValidDays <= 0) ? "Never" : pubKey.CreationTime.AddDays(pubKey.ValidDays).ToShortDateString();

                            string cyvanixId;
                            if (IsFb)
                            {
                                cyvanixId = null;
                                // Repeats the ID lookup used by PublicKey. When the lookup does
                                // not succeed, the "r-ID" row holds null.
                                var findRes = ApiClient.Instance.FindClientByFacebookId(ContactJid.User.Substring(1));
                                if (findRes.Succeed) cyvanixId = findRes.data.cyvanixId;
                            } else {
                                cyvanixId = ContactJid.User;
                            }

                            // When no key is available, every key row shows "No key" and only the
                            // ID and name rows carry data. The short ID keeps the low 32 bits of
                            // KeyId, so 0x1122334455667788 shows as "55667788". Hex output has no
                            // leading zeros.
                            _propertyList = new List<KeyValuePair<string, string>> {
                                new KeyValuePair<string, string>("r-ID", cyvanixId),
                                new KeyValuePair<string, string>("Name", DisplayName),
                                new KeyValuePair<string, string>("Key User ID", (pubKey != null) ? pubKey.GetUserIds().Cast<string>().First() : "No key"),
                                new KeyValuePair<string, string>("Key Long ID", (pubKey != null) ? pubKey.KeyId.ToString("X") : "No key"),
                                new KeyValuePair<string, string>("Key Short ID", (pubKey != null) ? (pubKey.KeyId & 0xFFFFFFFF).ToString("X") : "No key"),
                                new KeyValuePair<string, string>("Key Fingerprint", (pubKey != null) ? Helper.GetFingerprintString(pubKey.GetFingerprint()) : "No key"),
                                new KeyValuePair<string, string>("Key Created on", (pubKey != null) ? pubKey.CreationTime.ToString() : "No key"),
                                new KeyValuePair<string, string>("Key Expires", (pubKey != null) ? expiresOn : "No key")
                            };
                        }
                    }
                }

                return _propertyList;
            }

            set
            {
                _propertyList = value;
                OnPropertyChanged(() => PropertyList);
            }
            
        }

        public RelayCommand GetContactInfoCommand
        {
            get
            {
                return _getContactInfoCommand ?? (_getContactInfoCommand = new RelayCommand(GetContactInfo));
            }
        }

        /// <summary>
        /// Opens a modal info window bound to this instance and centred on the main window, so the
        /// window's bindings read PropertyList, possibly for the first time.
        /// </summary>
        private void GetContactInfo()
        {
            Helper.TryCatchWrap<CyvanixException>(delegate
            {
                ContactInfoWindow infoWindow = new ContactInfoWindow
                {
                    DataContext = this,
                    Owner = App.Current.MainWindow,
                    WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
                };
                infoWindow.ShowDialog();
            });
        }

        /// <summary>
        /// Hands this entry to the panel, which owns the chat startup.
        /// </summary>
        public void ShowChat()
        {
            Helper.TryCatchWrap<CyvanixException>(delegate
            {
                ContactsPanelViewModel.StartChatTo(this);
            });
        }

        /// <summary>
        /// Merges values from another instance into this one. Each assignment goes through a
        /// property setter, so bound views are notified of every copied value.
        /// </summary>
        public void UpdateFrom(ContactInfoViewModel other)
        {
            Helper.TryCatchWrap<CyvanixException>(delegate
            {
                // Assigned first, so notifications for DisplayName, IsGroup and IsFb fire from the
                // new JID before the nickname is merged.
                ContactJid = other.ContactJid;
                // Null state or nickname on the other instance keeps the current value. The JID,
                // waiting flag and CyvanixId are always overwritten, even with null. Key, group
                // flag, members and property list are not copied.
                if (other.ContactState.HasValue) ContactState = other.ContactState;
                if (other.Nickname != null) Nickname = other.Nickname;
               
                IsWaitingForApproval = other.IsWaitingForApproval;
                CyvanixId = other.CyvanixId;
            });
        }
    }
}
