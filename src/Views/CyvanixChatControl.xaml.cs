/*
 * Code-behind for a chat view. Enter sends the message, and any typing, focus or click in the
 * input or chat area resets the unread count. Dropping a contact onto the list adds it to the
 * current group chat and sends an invitation. The view model is looked up from DataContext on
 * every use, so all handlers act on whichever ChatViewModel is currently bound.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Controls;
using Cyvanix.Client.Win.ViewModels;
using Cyvanix.Client.Win.Xmpp;
using System;

namespace Cyvanix.Client.Win.Views
{
    public partial class CyvanixChatControl : UserControl
    {
        private TabItem _tabItem;
        public CyvanixChatControl()
        {
            InitializeComponent();
            Loaded += CyvanixChatControl_Loaded;
            MessageTextBox.PreviewKeyDown += MessageTextBox_PreviewKeyDown;
            // Besides the send handler registered above, any key, focus or mouse press in the
            // input box or chat box sets the unread count back to zero.
            MessageTextBox.PreviewKeyDown += (_, __) => ViewModel.UnreadMessages = 0;
            MessageTextBox.GotFocus += (_, __) => ViewModel.UnreadMessages = 0;
            MessageTextBox.PreviewMouseDown += (_, __) => ViewModel.UnreadMessages = 0;
            ChatRtb.PreviewMouseDown += (_, __) => ViewModel.UnreadMessages = 0;
            // Empties the rich text document so the chat starts with no placeholder blocks.
            ChatRtb.Document.Blocks.Clear();
        }
        public TabItem TabItem
        {
            get
            {
                return _tabItem;
            }
            set
            {
                _tabItem = value;
            }

        }
        private ChatViewModel ViewModel
        {
            get
            {
                return DataContext as ChatViewModel;
            }
        }

        private void MessageTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            
            // Only a plain Enter sends the message; with any modifier held, the key is left to the
            // text box. Marking it handled keeps the Return out of the text box.
            if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                ViewModel.SendMessage();
            }
        }

        private void CyvanixChatControl_Loaded(object sender, RoutedEventArgs e)
        {
            Helper.TryCatchWrap<CyvanixException>(() => { MessageTextBox.Focus(); });
        }

        private void ListView_Drop(object sender, DragEventArgs e)
        {
            // The drag source must use the same "civm" data format name for a drop to be accepted.
            if (e.Data.GetDataPresent("civm"))
            {
                var draggedContact = e.Data.GetData("civm") as ContactInfoViewModel;
                if (draggedContact != null)
                {
                    // Membership is compared on the bare JID, ignoring case, so different
                    // resources of the same account count as the same contact.
                    bool draggedContactIsInGroup = ViewModel.RecipientInfo.GroupMembers.Any(gm => gm.ContactJid.Bare.Equals(draggedContact.ContactJid.Bare, StringComparison.InvariantCultureIgnoreCase));

                    // The already-a-member check runs before the is-a-group check, so a group that
                    // is already a member gets the first message.
                    if (draggedContactIsInGroup)
                    {                        
                        PopupManager.Chat.Popup(string.Format("The contact '{0}' is already in '{1}'.", draggedContact.DisplayName, ViewModel.RecipientInfo.ContactJid.User), 5000, PopupImages.Error, headerText: "Can not add", opacity: 0.95);                           
                        return;
                    }
                    else if (draggedContact.IsGroup)
                    {
                        PopupManager.Chat.Popup(string.Format("The contact '{0}' is a group." + Environment.NewLine + "We really don't like if you are going to add a group into a group :)", draggedContact.DisplayName), 5000, PopupImages.Error, headerText: "Cannot add", opacity: 0.95);                          
                        return;
                    }

                    // The member is added locally first; the room then grants membership before
                    // the invitation goes out.
                    ViewModel.RecipientInfo.GroupMembers.Add(draggedContact);
                    XmppManager.Instance.MucManager.GrantMembership(ViewModel.RecipientInfo.ContactJid.ToNicknameResource(), draggedContact.ContactJid.ToNicknameResource());
                    XmppManager.Instance.MucManager.Invite(draggedContact.ContactJid.ToNicknameResource(), ViewModel.RecipientInfo.ContactJid.ToNicknameResource());
                    PopupManager.Chat.Popup(string.Format("You have just invited '{0}' to '{1}'.", draggedContact.DisplayName, ViewModel.RecipientInfo.ContactJid.User), 5000, PopupImages.Information, headerText: "Invitation sent", opacity: 0.95);
                }
            }
        }

        private void ListView_DragEnter(object sender, DragEventArgs e)
        { }        
    }
}
