/*
 * Applies side effects when user or application settings change and offers commands for update
 * checks and clearing chat history. The constructor subscribes to both settings objects, and each
 * PropertyChanged is matched by property name. The matching setting then drives sound
 * notifications, the per-user Windows Run entry, history deletion or tray behaviour. RemoveHistory
 * serves both the SaveChatHistory change and its own command.
 */
using System;
using System.ComponentModel;
using System.IO;
using Microsoft.Win32;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Controls;
using Cyvanix.Client.Win.Sounds;
using Cyvanix.Client.Win.UpdateServices;

namespace Cyvanix.Client.Win.ViewModels
{
    public class SettingsPanelViewModel : BasePanelViewModel
    {
        private RelayCommand _checkForUpdatesCommand;
        private RelayCommand _removeHistoryCommand;

        public SettingsPanelViewModel()
        {
            PanelName = "SettingsPanel";

            Settings.User.PropertyChanged += UserSettings_PropertyChanged;
            Settings.Application.PropertyChanged += ApplicationSettings_PropertyChanged;
        }

        private void ApplicationSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Exceptions are logged here instead of flowing back into whatever code set the
            // property.
            Helper.TryCatchLog(() =>
            {
                switch (e.PropertyName)
                {
                    case "SoundNotifications":
                        SoundNotification.Instance.Enabled = Settings.Application.SoundNotifications;
                        break;
                }
            });
        }

        private void UserSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Helper.TryCatchLog(() =>
            {
                switch (e.PropertyName)
                {
                    case "AutoStartApplication":
                        // Windows starts the programs listed under this current-user Run key at
                        // sign-in. The value named "Kript" holds the executable path, and clearing
                        // the setting removes that value.
                        using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                        {
                            if (Settings.User.AutoStartApplication)
                                key.SetValue("Kript", App.Current.ExeFileName);
                            else
                                key.DeleteValue("Kript");
                        }

                        break;
                    case "SaveChatHistory":
                        // Only turning the setting off deletes history; turning it on leaves
                        // existing files as they are.
                        if (!Settings.User.SaveChatHistory)
                        {
                            RemoveHistory();
                        }
                        break;
                    case "MinimizeToTray":
                        if (Settings.User.MinimizeToTray)
                            App.Current.MainWindow.EnableMinimizeToTray();
                        else
                            App.Current.MainWindow.DisableMinimizeToTray();
                        break;
                }
            });
        }

        public RelayCommand CheckForUpdatesCommand
        {
            get { return _checkForUpdatesCommand ?? (_checkForUpdatesCommand = new RelayCommand(CheckForUpdates)); }
        }

        private void CheckForUpdates()
        {
            UpdateManager.Instance.CheckForUpdates(true);
        }

        public RelayCommand RemoveHistoryCommand
        {
            get { return _removeHistoryCommand ?? (_removeHistoryCommand = new RelayCommand(RemoveHistory)); }
        }

        private void RemoveHistory()
        {
            Helper.TryCatchWrap<CyvanixException>(() =>
            {
                // Combines the account id with "history" into a relative path, which resolves
                // against the process's current directory.
                var chatHistoryFolder = Path.Combine(ApiClient.Instance.Auth.CyvanixId, "history");

                if (Directory.Exists(chatHistoryFolder))
                {
                    // Only files directly in the folder are deleted; subfolders are left alone,
                    // and each failed delete is logged on its own.
                    var files = Directory.GetFiles(chatHistoryFolder);
                    foreach (var fileName in files)
                        Helper.TryCatchLog(() => File.Delete(fileName));
                }

                // The popup is shown even when no history folder existed.
                PopupManager.Main.Popup(string.Format("Your chat history was removed from this computer.{0}" +
                                                      "Please note that this action did not remove the history from all your computers.{0}" +
                                                      "Please note that this action did not remove the history from your friends computers.", Environment.NewLine), 
                                        30000, 
                                        PopupImages.Information,
                                        opacity: 0.95,
                                        headerText: "History removed");


                // Clears the on-screen messages only for contacts that already have a chat view
                // model.
                foreach (var contact in PanelNavigator.Instance.ContactsPanelViewModel.Contacts)
                {
                    if (contact.ChatViewModel != null)
                        contact.ChatViewModel.ClearMessagesInView();
                }
            });
        }
    }
}
