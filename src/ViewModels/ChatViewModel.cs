/*
 * Keeps one conversation with the contact or group in RecipientInfo and shows it in a tab of a
 * chat window. ChatMessage holds one line of chat. ChatViewModel encrypts outgoing text and files
 * with the recipient's OpenPGP public key unless the recipient is a group, and sends them over
 * XMPP, through FacebookXmppManager for IsFb contacts and XmppManager otherwise. Every line,
 * whether sent, received or reloaded from history, goes through AddMessage, which renders it on
 * the UI dispatcher as a paragraph in MessagesRtb and can append it, Base64-encoded, to the PGP
 * chat history. A file is sent as a message whose text is IncomeFileHeader plus the uploaded
 * file's url, and such text is rendered with a Download button that downloads and decrypts the
 * file. MessagesRtb is only assigned when ShowChatView creates the tab, so that call comes before
 * lines can be drawn.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;
using Microsoft.Win32;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Controls;
using Cyvanix.Client.Win.Crypto;
using Cyvanix.Client.Win.Sounds;
using Cyvanix.Client.Win.Views;
using Cyvanix.Client.Win.Xmpp;
using Message = agsXMPP.protocol.client.Message;

namespace Cyvanix.Client.Win.ViewModels
{
    /// <summary>
    /// One line of chat as it is displayed and saved to history. When Text starts with one of the
    /// two headers below, it is drawn as a file line instead of plain text.
    /// </summary>
    public class ChatMessage : NotifyPropertyChangedBase
    {
        /// <summary>
        /// The text sent to the contact for a file is this header followed by the upload url.
        /// BuildMessageInline strips the header and shows the url's file name with a Download
        /// button.
        /// </summary>
        public const string IncomeFileHeader = "----incomefile---:";
        /// <summary>
        /// The sender's own copy of a file line is this header followed by the short local file
        /// name only, so the local view shows "Sent file name" rather than the url.
        /// </summary>
        public const string SentFileHeader = "----sentfile---:";

        private string _text;
        private string _timestamp;
        private string _author;
        private string _authorCyvanixId;

        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                _text = value;
                OnPropertyChanged(() => Text);
            }
        }

        public string Timestamp
        {
            get
            {
                return _timestamp;
            }
            set
            {
                _timestamp = value;
                OnPropertyChanged(() => Timestamp);
            }
        }

        public string Author
        {
            get
            {
                return _author;
            }
            set
            {
                _author = value;
                OnPropertyChanged(() => Author);
            }
        }

        public string AuthorCyvanixId
        {
            get
            {
                return _authorCyvanixId;
            }
            set
            {
                _authorCyvanixId = value;
                OnPropertyChanged(() => AuthorCyvanixId);
            }
        }
    }

    /// <summary>
    /// View model for one conversation, bound as DataContext of its chat control and tab. Sending,
    /// receiving and file transfer all end in AddMessage, which renders the line and optionally
    /// stores it in History.
    /// </summary>
    public class ChatViewModel : NotifyPropertyChangedBase
    {
        private CyvanixChatControl _chatControl;
        /// <summary>
        /// Static, so every ChatViewModel shares one window. Each instance adds its own tab to it
        /// in ShowChatView.
        /// </summary>
        private static ChatWindow _chatWindow;

        private ContactsPanelViewModel _contactsPanelViewModel;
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

        private ContactInfoViewModel _recipientInfo;
        public ContactInfoViewModel RecipientInfo
        {
            get
            {
                return _recipientInfo;
            }
            set
            {
                _recipientInfo = value;
                OnPropertyChanged(() => RecipientInfo);
            }
        }

        private PgpChatHistory _history;
        private PgpChatHistory History
        {
            // Created on first use from the own id and the user part of the recipient's JID, so
            // RecipientInfo must be set before History is read.
            get { return _history ?? (_history = new PgpChatHistory(ApiClient.Instance.Auth.CyvanixId, RecipientInfo.ContactJid.User)); }
        }

        private RichTextBox _messagesRtb;
        /// <summary>
        /// Assigned from the chat control's RichTextBox in ShowChatView. AddMessage and
        /// ClearMessagesInView draw into it.
        /// </summary>
        public RichTextBox MessagesRtb
        {
            get
            {
                return _messagesRtb;
            }
            set
            {
                _messagesRtb = value;
                OnPropertyChanged(() => MessagesRtb);
            }
        }

        private string _enteredMessage;
        public string EnteredMessage
        {
            get
            {
                return _enteredMessage;
            }
            set
            {
                _enteredMessage = value;
                OnPropertyChanged(() => EnteredMessage);
            }
        }

        private int _unreadMessages;
        /// <summary>
        /// The setter also keeps ContactsPanelViewModel.UnreadDialogs as a count of chats that have
        /// unread messages. The count changes only when this chat crosses between zero and
        /// non-zero. For example, 0→3 increments it, 3→5 leaves it alone, 5→0 decrements it, and
        /// 0→-1 stores 0 with no change.
        /// </summary>
        public int UnreadMessages
        {
            get
            {
                return _unreadMessages;
            }
            set
            {
                // Update number of chats with unread messages
                if (value <= 0 && _unreadMessages > 0)
                {
                    _unreadMessages = 0;
                    ContactsPanelViewModel.UnreadDialogs--;
                }
                else if (_unreadMessages == 0 && value > 0)
                {
                    _unreadMessages = value;
                    ContactsPanelViewModel.UnreadDialogs++;
                }
                else
                {
                    // Covers changes that do not cross zero. A negative value is stored as 0.
                    _unreadMessages = value < 0 ? 0 : value;
                }
                OnPropertyChanged(() => UnreadMessages);
            }
        }

        private ObservableCollection<ChatMessage> _messages;
        public ObservableCollection<ChatMessage> Messages
        {
            get
            {
                return _messages;
            }
            set
            {
                _messages = value;
                OnPropertyChanged(() => Messages);
            }
        }

        private bool _encryptMessage = true;
        /// <summary>
        /// Defaults to true, but SendMessage and SendFile overwrite it on every send from
        /// RecipientInfo.IsGroup.
        /// </summary>
        public bool EncryptMessage
        {
            get
            {
                return _encryptMessage;
            }
            set
            {
                _encryptMessage = value;
                OnPropertyChanged(() => EncryptMessage);
            }
        }

        #region Incoming Messages

        private RelayCommand<string> _downloadFileCommand;
        /// <summary>
        /// Unlike the other commands, this getter builds a new RelayCommand on every read and
        /// stores it in the field.
        /// </summary>
        public RelayCommand<string> DownloadFileCommand { get { return _downloadFileCommand = new RelayCommand<string>(DownloadAndDecryptFile); } }

        /// <summary>
        /// fileName is the url taken from an incoming file line. The user first picks a save
        /// location. A background task then downloads the encrypted file into the temporary folder,
        /// reads the recipient key id from its PGP header, and decrypts it with the matching secret
        /// key into the chosen file. The task deletes the temporary copy afterwards and reports the
        /// outcome in a popup.
        /// </summary>
        private void DownloadAndDecryptFile(string fileName)
        {
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                // A null or blank url is rejected before any dialog opens.
                ArgumentChecker.NotWhitespace(ArgumentChecker.NotNull(fileName));

                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.RestoreDirectory = true;
                // The suggested name is the url's last segment without a trailing ".asc". For
                // example, ".../report.pdf.asc" gives "report.pdf", and ".../notes.txt" stays
                // "notes.txt".
                saveFileDialog.FileName = Path.GetFileName(fileName.EndsWith(".asc") ? fileName.Substring(0, fileName.Length - 4) : fileName);
                
                bool? result = saveFileDialog.ShowDialog();
                // ShowDialog returns false or null when the dialog is cancelled. Nothing is
                // downloaded in that case.
                if (result.HasValue && result.Value)
                {
                    string decFileName = saveFileDialog.FileName;
                    // The encrypted download is placed in the temporary folder as name + ".asc",
                    // then decrypted into the target.
                    string encFileName = Path.Combine(Path.GetTempPath(), Path.GetFileName(decFileName) + ".asc");
                    // Runs off the UI thread so the download and decryption do not block the
                    // window. The popups below are raised from this task.
                    Task.Factory.StartNew(() =>
                    {
                        ApiClient.Instance.DownloadFile(fileName, encFileName);

                        bool decrypted = false;
                        Helper.TryCatchLog(() =>
                        {
                            PgpPublicKeyEncryptedData keyEncData;
                            // The file is opened once only to read the key id from its header. It
                            // is opened again below for decryption, because this stream is closed
                            // when the using block ends.
                            using (Stream encryptedStream = File.OpenRead(encFileName))
                            {
                                keyEncData = PgpHelper.GetPgpPublicKeyEncryptedData(encryptedStream);
                            }
                            // With no secret key for that id, decryption is skipped, decrypted
                            // stays false and the error popup is shown.
                            if (CyvanixKeyStore.Current.SecretKeyExists(keyEncData.KeyId))
                            {
                                // A password-protected key is unlocked with the account password
                                // held by ApiClient. Any other key is unlocked with an empty
                                // password.
                                PgpPrivateKey privateKey = CyvanixKeyStore.Current.PrivateKeyRequiresPassword(keyEncData.KeyId)
                                    ? CyvanixKeyStore.Current.GetPrivateKey(keyEncData.KeyId, ApiClient.Instance.Auth.Password)
                                    : CyvanixKeyStore.Current.GetPrivateKey(keyEncData.KeyId, "");

                                using (Stream encryptedFileStream = File.OpenRead(encFileName))
                                {
                                    PgpHelper.DecryptFile(encryptedFileStream, decFileName, privateKey);
                                }
                                decrypted = true;
                            }
                        });
                        // The encrypted download is removed whether or not decryption succeeded. A
                        // failure to delete is only logged.
                        Helper.TryCatchLog(() => File.Delete(encFileName));

                        if (!decrypted)
                        {
                            PopupManager.Chat.Popup(string.Format("The file {0} was downloaded but was not decrypted.", fileName),
                                5000, PopupImages.Error, null, false, false, "Decryption error");
                        }
                        else
                        {
                            PopupManager.Chat.Popup(string.Format("The file {0} was downloaded and decrypted.", fileName), 5000,
                                PopupImages.Information, null, false, false, "Download completed");
                        }
                    });
                }
            });           
        }

        #endregion

        #region Outgoing Messages

        /// <summary>
        /// volatile because it is written from the background send task and read by the UI through
        /// bindings.
        /// </summary>
        private volatile bool _sendFileInProgress;
        public bool SendFileInProgress
        {
            get { return _sendFileInProgress; }
            set
            {
                _sendFileInProgress = value;
                OnPropertyChanged(() => SendFileInProgress);
            }
        }

        /// <summary>
        /// Command that sends a file to the recipient.
        /// </summary>
        private RelayCommand _sendFileCommand;
        public RelayCommand SendFileCommand
        {
            get
            {
                // Created once on first read and reused afterwards.
                return _sendFileCommand ?? (_sendFileCommand = new RelayCommand(SendFile));
            }
        }

        /// <summary>
        /// Encrypts, uploads and sends a file.
        /// </summary>
        private void SendFile()
        {
            // As for a text message, group chats are never encrypted.
            EncryptMessage = !RecipientInfo.IsGroup;
            // The key is checked before the file dialog opens, so the user is not asked for a file
            // that cannot be encrypted.
            if (RecipientInfo.PublicKey == null && EncryptMessage)
            {
                PopupManager.Chat.Popup("There is no public encryption key for the user.",
                    5000, PopupImages.Error, null, false, false, "Sorry, cannot send");
                return;                
            }

            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.RestoreDirectory = true;
                bool? result = openFileDialog.ShowDialog();
                if (result.HasValue && result.Value)
                {
                    string fileName = openFileDialog.FileName;
                    string shortFileName = Path.GetFileName(openFileDialog.FileName);
                    // The encrypted temporary copy is written to the temporary folder and removed
                    // in the finally block.
                    string encFileName = Path.Combine(Path.GetTempPath(), shortFileName + ".asc");
                    // Set before the task starts and cleared in its finally block, so it stays
                    // true for the whole encrypt-upload-send run.
                    SendFileInProgress = true;

                    // Encryption, upload and sending run on a background task. The lines are added
                    // through AddMessage, which marshals to the UI dispatcher itself.
                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            if (EncryptMessage)
                                using (Stream encryptedStream = File.Create(encFileName))
                                {
                                    // The whole file is encrypted into the temporary .asc copy,
                                    // with CAST5 as the symmetric algorithm, before it is
                                    // uploaded.
                                    PgpHelper.EncryptFile(encryptedStream, RecipientInfo.PublicKey, fileName, SymmetricKeyAlgorithmTag.Cast5, true, true); 
                                }

                            // Without encryption the file itself is uploaded. A null url means the
                            // upload failed. Only a local "Failed to send" line is added, and
                            // nothing reaches the contact.
                            string url = ApiClient.Instance.UploadFile(EncryptMessage ? encFileName : fileName);
                            if (url != null)
                            {
                                // The message carries only the url of the uploaded file, prefixed
                                // so the receiving side can recognise it as a file line.
                                string plainMessage = ChatMessage.IncomeFileHeader + url;
                                // In an encrypted chat the header and url are themselves wrapped
                                // in an armored PGP message to the same public key.
                                string outMessage = EncryptMessage ? PgpHelper.EncryptToArmoredMessage(plainMessage, RecipientInfo.PublicKey) : plainMessage;
                                if (!RecipientInfo.IsFb)
                                {
                                    // As in SendMessage, the contact's JID is reduced to bare form
                                    // and groups get the groupchat type.
                                    Message msg = new Message(RecipientInfo.ContactJid.ToEmptyResource(), XmppManager.Instance.Connection.MyJID, outMessage);
                                    // Only this path gives the message a fresh Guid as its id.
                                    msg.Id = Guid.NewGuid().ToString();
                                    msg.Type = RecipientInfo.IsGroup ? MessageType.groupchat : MessageType.chat;
                                    XmppManager.Instance.Connection.Send(msg);
                                }
                                else
                                {
                                    // On the Facebook path the full contact JID is used, the type
                                    // is always chat, and the body is sent as is.
                                    Message msg = new Message(RecipientInfo.ContactJid, FacebookXmppManager.Instance.Connection.MyJID, outMessage);
                                    msg.Type = MessageType.chat;
                                    FacebookXmppManager.Instance.Connection.Send(msg);
                                }
                                SoundNotification.Instance.MessageSent();
                                // The local line stores SentFileHeader plus the short name, not
                                // the url, so the sender's view and history show the file name.
                                AddMessage(new ChatMessage
                                {
                                    Author = ContactsPanelViewModel.Self.DisplayName,
                                    AuthorCyvanixId = ApiClient.Instance.Auth.CyvanixId,
                                    Text = ChatMessage.SentFileHeader + shortFileName,
                                    Timestamp = DateTime.Now.ToString("HH:mm:ss")
                                }, Settings.User.SaveChatHistory);
                            }
                            else
                            {
                                // A null url means the upload failed. Only a local "Failed to
                                // send" line is added, and nothing is sent to the contact.
                                AddMessage(new ChatMessage
                                {
                                    Author = ContactsPanelViewModel.Self.DisplayName,
                                    AuthorCyvanixId = ApiClient.Instance.Auth.CyvanixId,
                                    Text = "Failed to send " + shortFileName,
                                    Timestamp = DateTime.Now.ToString("HH:mm:ss")
                                }, Settings.User.SaveChatHistory);
                            }
                        }
                        catch (Exception e)
                        {
                            // Any failure in encryption, upload or sending ends here and is shown
                            // as one popup. No chat line is added in that case.
                            Logger.Log(e);
                            PopupManager.Chat.Popup(string.Format("The file {0} was not sent.", shortFileName),
                                5000, PopupImages.Error, null, false, false, "Sorry, cannot send");
                        }
                        finally
                        {
                            SendFileInProgress = false;
                            // When the file was not encrypted, the .asc copy was never created.
                            // File.Delete does not throw for a missing file.
                            Helper.TryCatchLog(() => File.Delete(encFileName));
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Command that sends a chat message' content.
        /// </summary>
        private RelayCommand _sendMessageCommand;
        public RelayCommand SendMessageCommand
        {
            get
            {
                return _sendMessageCommand ?? (_sendMessageCommand = new RelayCommand(SendMessage));
            }
        }

        /// <summary>
        /// Sends a message.
        /// </summary>
        public void SendMessage()
        {
            // Sending counts as reading the chat, so this chat is removed from the unread count.
            UnreadMessages = 0;
            // Group chats are never encrypted. This overwrites the user's toggle on every send, as
            // SendFile does.
            EncryptMessage = !RecipientInfo.IsGroup;
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                // A blank entry sends nothing and keeps the text box as it is. The two assignments
                // above have still been made by then.
                if (string.IsNullOrWhiteSpace(EnteredMessage))
                    return;
                if (RecipientInfo.PublicKey == null && EncryptMessage)
                {
                    PopupManager.Chat.Popup("There is no public encryption key for the user.",
                        5000, PopupImages.Error, null, false, false, "Sorry, cannot send");
                    return;                    
                }

                // generate the message
                string plainMessage = EnteredMessage;
                // The plain text is kept for the local line. Only outMessage, which is armored
                // when encrypting, goes over the wire.
                string outMessage = EncryptMessage ? PgpHelper.EncryptToArmoredMessage(plainMessage, RecipientInfo.PublicKey) : plainMessage;
                // send it
                if (!RecipientInfo.IsFb)
                {
                    // Both the recipient and the own JID are reduced to their bare form. Groups
                    // get the groupchat type.
                    Message msg = new Message(RecipientInfo.ContactJid.ToEmptyResource(), XmppManager.Instance.Connection.MyJID.ToEmptyResource(), outMessage);
                    msg.Id = Guid.NewGuid().ToString();
                    msg.Type = RecipientInfo.IsGroup ? MessageType.groupchat : MessageType.chat;
                    XmppManager.Instance.Connection.Send(msg);
                }
                else
                {
                    // On the Facebook path the body is Base64-encoded with the ToBase64String
                    // extension before sending.
                    Message msg = new Message(RecipientInfo.ContactJid, FacebookXmppManager.Instance.Connection.MyJID, outMessage.ToBase64String());
                    msg.Type = RecipientInfo.IsGroup ? MessageType.groupchat : MessageType.chat;
                    FacebookXmppManager.Instance.Connection.Send(msg);
                }
                SoundNotification.Instance.MessageSent();

                // Add it to the Messages list
                if (!RecipientInfo.IsGroup)
                    AddMessage(new ChatMessage
                    {
                        Author = ContactsPanelViewModel.Self.DisplayName,
                        AuthorCyvanixId = ApiClient.Instance.Auth.CyvanixId,
                        Text = EnteredMessage,
                        Timestamp = DateTime.Now.ToString("HH:mm:ss")
                    }, Settings.User.SaveChatHistory);
                // The ChatMessage above read EnteredMessage while it was being built, so clearing
                // the box here does not change the added line.
                EnteredMessage = string.Empty;
            });
        }

        /// <summary>
        /// Builds the message.
        /// </summary>
        private Inline BuildMessageInline(ChatMessage message)
        {
            // Chooses the display by the text's prefix. Replace removes every occurrence of the
            // header, not just the leading one. For example, "----sentfile---:a.txt" becomes "Sent
            // file " followed by a bold "a.txt".
            Inline inline;
            if (message.Text.StartsWith(ChatMessage.SentFileHeader))
            {
                string fileName = message.Text.Replace(ChatMessage.SentFileHeader, "");
                var span = new Span();
                span.Inlines.Add(new Run("Sent file "));
                span.Inlines.Add(new Run(fileName) { FontWeight = FontWeights.Bold });
                inline = span;
            }
            else if (message.Text.StartsWith(ChatMessage.IncomeFileHeader))
            {
                // What remains is the url. It becomes the Download button's command parameter, and
                // DownloadAndDecryptFile receives it as fileName.
                string fileName = message.Text.Replace(ChatMessage.IncomeFileHeader, "");
                var span = new Span();
                // Only the last segment of the url is shown as the label.
                span.Inlines.Add(new Run(Path.GetFileName(fileName) + " "));
                Button b = new Button();
                b.Content = "Download";
                b.Height = 20;
                b.Command = DownloadFileCommand;
                b.CommandParameter = fileName;
                span.Inlines.Add(new InlineUIContainer(b) { BaselineAlignment = BaselineAlignment.Center });
                inline = span;
            }
            else
            {
                // Any other text is shown as a single plain run.
                inline = new Span(new Run(message.Text));
            }

            return inline;
        }

        /// <summary>
        /// Does nothing when there is no application or dispatcher. Otherwise the work is queued
        /// with BeginInvoke, so the method returns before the line appears and can be called from
        /// background tasks. The queued work appends the message to Messages, draws a paragraph of
        /// gray timestamp, bold author and message body, scrolls to the end, and, when saveHistory
        /// is set, stores the id, text and timestamp Base64-encoded. The display name is not
        /// stored.
        /// </summary>
        public void AddMessage(ChatMessage message, bool saveHistory)
        {
            if ((Application.Current != null) && (Application.Current.Dispatcher != null))
            {
                // Taken here on the caller's thread. Inside the dispatcher callback the stack no
                // longer shows who added the message.
                var callingFrame = Logger.GetStackFrame(1);
                Application.Current.Dispatcher.BeginInvoke(() => Helper.TryCatchWrap<CyvanixException>(() =>
                {
                    Messages.Add(message);

                    // Add a paragraph with a line of text
                    var timeRun = new Span(new Run(string.Format("{0} ", message.Timestamp)));
                    timeRun.Foreground = Brushes.DarkGray;
                    var authorRun = new Span(new Run(string.Format("{0}: ", message.Author)));
                    authorRun.FontWeight = FontWeights.Bold;

                    Inline messageInline = BuildMessageInline(message);

                    Paragraph paragraph = new Paragraph();
                    paragraph.Inlines.Add(timeRun);
                    paragraph.Inlines.Add(authorRun);
                    paragraph.Inlines.Add(messageInline);

                    // Add paragraph to the document
                    MessagesRtb.Document.Blocks.Add(paragraph);
                    // Keeps the newest line in view after each addition.
                    MessagesRtb.ScrollToEnd();

                    // History save; an entry that cannot be encrypted is logged and not saved.
                    if (saveHistory)
                        Helper.TryCatchLog(() => History.AddEntry(new PgpChatEntry
                        {
                            AuthorCyvanixId = message.AuthorCyvanixId.ToBase64String(),
                            Message = message.Text.ToBase64String(),
                            Timestamp = message.Timestamp.ToBase64String()
                        }));
                }, callingFrame));
            }
        }

        /// <summary>
        /// Turns a received XMPP message into a ChatMessage. The author is the sender's JID user
        /// part, replaced by the contact's display name when the contact is known. For a group
        /// sender it is replaced instead by the JID resource, which in XMPP group chat is the
        /// occupant's nickname. The body is taken as it arrived, and the timestamp is the local
        /// receive time.
        /// </summary>
        public void AddMessage(Message message, bool saveHistory)
        {
            var callingFrame = Logger.GetStackFrame(1);
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                string authorName = message.From.User;
                ContactInfoViewModel authorInfo = ContactsPanelViewModel.FindContactInfo(message.From.Bare);
                if (authorInfo != null)
                    authorName = authorInfo.DisplayName;
                if (message.From.IsGroup())
                    authorName = message.From.Resource;
                AddMessage(new ChatMessage
                {
                    Author = authorName,
                    AuthorCyvanixId = message.From.User,
                    Text = message.Body,
                    Timestamp = DateTime.Now.ToString("HH:mm:ss")
                }, saveHistory);
            }, callingFrame);
        }

        #endregion

        #region Commands

        /// <summary>
        /// Runs synchronously on the UI dispatcher. The shared window is created once for all
        /// chats, and this chat's tab once per instance. The first call for the instance also sets
        /// up group connection and members, binds MessagesRtb and reloads history. Every call then
        /// shows the window, makes the tab visible again, optionally activates it, and flashes the
        /// window.
        /// </summary>
        public void ShowChatView(bool forceViewActivation)
        {
            var callingFrame = Logger.GetStackFrame(1);
            Application.Current.Dispatcher.Invoke(() => Helper.TryCatchWrap<CyvanixException>(() =>
            {
                if (_chatWindow == null)
                {
                    _chatWindow = new ChatWindow();
                }
                if (_chatControl == null)
                {
                    RecipientInfo.EstablishGroupConnection();
                    RecipientInfo.UpdateGroupMembers();
                    _chatControl = new CyvanixChatControl {DataContext = this};
                    TabItem tabItem = new TabItem {Content = _chatControl, DataContext = this};
                    _chatControl.TabItem = tabItem;
                    _chatWindow.ChatsTabControl.Items.Add(tabItem);
                    _chatWindow.ChatsTabControl.SelectedItem = tabItem;
                    MessagesRtb = _chatControl.ChatRtb;

                    // Load history
                    IList<PgpChatEntry> entries = History.ReadLastEntries(36);
                    foreach (PgpChatEntry innerEntry in entries)
                    {
                        var cm = new ChatMessage
                        {
                            Author = innerEntry.AuthorCyvanixId.FromBase64String(),
                            AuthorCyvanixId = innerEntry.AuthorCyvanixId.FromBase64String(),
                            Text = innerEntry.Message.FromBase64String(),
                            Timestamp = innerEntry.Timestamp.FromBase64String()
                        };
                        // History stores only ids, so the name is rebuilt. An entry whose id
                        // equals the lowercased recipient JID user part is shown under the
                        // recipient's display name, and any other entry under the own name. A
                        // failure here is ignored, and the id stays as the author.
                        Helper.TryCatchIgnore(() =>
                        {
                            if (RecipientInfo.ContactJid.User.ToLower() == cm.AuthorCyvanixId)
                                cm.Author = RecipientInfo.DisplayName;
                            else
                                cm.Author = ContactsPanelViewModel.Self.DisplayName;
                        });

                        // saveHistory is false so reloaded lines are not written to history a
                        // second time. Because AddMessage queues its work, these lines are drawn
                        // after this dispatcher callback returns.
                        AddMessage(cm, false);
                    }
                }

                _chatWindow.Show();
                // if it's already open bring it to front
                if (!_chatControl.TabItem.IsVisible)
                    _chatControl.TabItem.Visibility = Visibility.Visible;
                if (forceViewActivation)
                {
                    _chatWindow.Activate();
                    _chatWindow.ChatsTabControl.SelectedItem = _chatControl.TabItem;
                }
                // The window is flashed on every call, whether or not it was activated.
                _chatWindow.FlashWindow(3);
            }, callingFrame));
        }

        /// <summary>
        /// Command that makes the chat view invisible.
        /// </summary>
        private RelayCommand _hideChatViewCommand;
        public RelayCommand HideChatViewCommand
        {
            get
            {
                return _hideChatViewCommand ?? (_hideChatViewCommand = new RelayCommand(HideChatView));
            }
        }

        /// <summary>
        /// Hides chat view.
        /// </summary>
        public void HideChatView()
        {
            var callingFrame = Logger.GetStackFrame(1);
            Application.Current.Dispatcher.BeginInvoke(() => Helper.TryCatchWrap<CyvanixException>(() =>
            {
                if (_chatControl.TabItem != null)
                {
                    var isSelected = _chatControl.TabItem.IsSelected;
                    _chatControl.TabItem.Visibility = Visibility.Collapsed;
                    var visibleItems = _chatWindow.ChatsTabControl.Items.OfType<TabItem>()
                                                  .Where(item => item.IsVisible)
                                                  .ToList();
                    if (visibleItems.Count > 0)
                    {
                        if (isSelected)
                            _chatWindow.ChatsTabControl.SelectedItem = visibleItems.First();
                    }
                    else
                    {
                        _chatWindow.Hide();
                    }
                }
            }, callingFrame));
        }

        /// <summary>
        /// Clears only the drawn paragraphs and the unread count. The Messages collection and the
        /// saved history are left unchanged.
        /// </summary>
        public void ClearMessagesInView()
        {
            App.Current.Dispatcher.BeginInvoke(() => Helper.TryCatchLog(() =>
            {
                MessagesRtb.Document.Blocks.Clear();
                UnreadMessages = 0;
            }));
        }

        #endregion
    }
}
