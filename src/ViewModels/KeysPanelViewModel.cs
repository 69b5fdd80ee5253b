/*
 * Manages the account's OpenPGP key pair for a panel: it shows the public key and key details, and
 * it lets the user export, import, unlock or regenerate the pair. The constructor fetches the
 * public key from the server into CyvanixKeyStore and checks whether the login password opens a
 * matching private key. If it does not, it waits for the main window's first visibility change and
 * then either generates keys without asking or shows a limited-functionality notice. Import and
 * generation both rewrite the per-account armored key files, upload the public key with SksSave,
 * add both keys to the store and re-initialize it, then set _mySecretKeyFound. OnActivated reads
 * that flag to choose between listing key details and opening the private tab.
 * PrivateKeyDataAccessible gates the private data and drops back to false five minutes after each
 * unlock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Controls;
using Cyvanix.Client.Win.Crypto;
using System.IO;

namespace Cyvanix.Client.Win.ViewModels
{
    public class KeysPanelViewModel : BasePanelViewModel
    {
        /// <summary>
        /// Values for SelectedTab. OnActivated picks TabPublic when a usable secret key was found
        /// and TabPrivate otherwise, and a successful generation switches to TabInfo.
        /// </summary>
        public const int TabPublic = 0;
        public const int TabPrivate = 1;
        public const int TabInfo = 2;

        #region Public members

        private string _publicKeyText;
        private string _keyEmail; 
        
        /// <summary>
        /// Created lazily by the PrivateKeyDataAccessible setter on its first assignment, so it is
        /// null until that setter has run once; OnActivated depends on this order before it calls
        /// Stop.
        /// </summary>
        private System.Timers.Timer _accessibilityTimeoutTimer;
        private bool _privateKeyDataAccessible; 
        private int _selectedTabIndex;
        /// <summary>
        /// Replaced by a new list on every activation; it stays empty when no secret key was found.
        /// </summary>
        private IList<KeyValuePair<string, string>> _keysProperties; 

        private RelayCommand _exportPublicKeyCommand;
        private RelayCommand _exportKeyPairToFileCommand;
        private RelayCommand _importKeyPairFromFileCommand; 
        private RelayCommand<PasswordBox> _viewPrivateKeyCommand;
        private RelayCommand _generateKeysCommand;

        /// <summary>
        /// True once a private key for the account is known to be usable. The constructor sets it
        /// when the login password opens the key, and a successful import or generation sets it
        /// too. OnActivated branches on it, and the deferred visibility handler re-reads it before
        /// showing its notice.
        /// </summary>
        private bool _mySecretKeyFound;
        /// <summary>
        /// Empty unless the constructor caught a CyvanixException; that message is appended to both
        /// limited-functionality popups.
        /// </summary>
        private string _keyNotFoundMessage;

        /// <summary>
        /// Filled only by ViewPublicKey from the public key file; ExportPublicKey writes this text
        /// out as it stands.
        /// </summary>
        public string PublicKeyText
        {
            get { return _publicKeyText; }
            set
            {
                _publicKeyText = value;
                OnPropertyChanged(() => PublicKeyText);
            }
        }



        /// <summary>
        /// OnActivated and the deferred generation reset this to the login email; GenerateKeys
        /// trims it and requires it to match that email.
        /// </summary>
        public string KeyEmail
        {
            get { return _keyEmail; }
            set
            {
                _keyEmail = value;
                OnPropertyChanged(() => KeyEmail);
            }
        }

        public bool PrivateKeyDataAccessible
        {
            get { return _privateKeyDataAccessible; }
            set
            {
                // The timer is built on the first assignment of either value, with a five-minute
                // interval, and its Elapsed handler comes back through this setter with false.
                // System.Timers.Timer raises Elapsed on a thread-pool thread, so that change
                // notification is raised from there.
                if (_accessibilityTimeoutTimer == null)
                {
                    _accessibilityTimeoutTimer = new System.Timers.Timer();
                    _accessibilityTimeoutTimer.Interval = TimeSpan.FromMinutes(5).TotalMilliseconds;
                    _accessibilityTimeoutTimer.Elapsed += (_, __) => PrivateKeyDataAccessible = false;
                }

                _privateKeyDataAccessible = value;
                OnPropertyChanged(() => PrivateKeyDataAccessible);

                // Stop followed by Start resets the countdown, so each unlock gets a full five
                // minutes. Assigning false leaves the timer running; with the default AutoReset it
                // keeps firing and re-assigning false, which only raises the notification again.
                if(_privateKeyDataAccessible)
                {
                    _accessibilityTimeoutTimer.Stop();
                    _accessibilityTimeoutTimer.Start();
                }
            }
        }

        public int SelectedTab
        {
            get { return _selectedTabIndex; }
            set
            {
                _selectedTabIndex = value;
                OnPropertyChanged(() => SelectedTab);
            }
        }

        /// <summary>
        /// Built on first access and then reused, as the other command properties here are.
        /// </summary>
        public RelayCommand ExportPublicKeyCommand
        {
            get { return _exportPublicKeyCommand ?? (_exportPublicKeyCommand = new RelayCommand(ExportPublicKey)); }
        }

        public IList<KeyValuePair<string, string>> KeysProperties
        {
            get { return _keysProperties; }
            set
            {
                _keysProperties = value;
                OnPropertyChanged(() => KeysProperties);
            }
        }

        /// <summary>
        /// A relative path, resolved against the current directory:
        /// "&lt;CyvanixId&gt;/keys/latest.public".
        /// </summary>
        private string PublicKeyFileName
        {
            get { return ApiClient.Instance.Auth.CyvanixId + "/keys/latest.public"; }
        }

        /// <summary>
        /// Same per-account folder as the public file: "&lt;CyvanixId&gt;/keys/latest.secret".
        /// </summary>
        private string SecretKeyFileName
        {
            get { return ApiClient.Instance.Auth.CyvanixId + "/keys/latest.secret"; }
        }

        /// <summary>
        /// Writes PublicKeyText, the text ViewPublicKey last loaded, rather than reading the store
        /// again. Any exception from the dialog or the file calls is logged and shown as an error
        /// popup instead of reaching the command.
        /// </summary>
        private void ExportPublicKey()
        {
            try
            {
                var saveFileDialog = new SaveFileDialog();
                saveFileDialog.RestoreDirectory = true;
                // The CyvanixId is the suggested name; DefaultExt adds ".asc" when the user types no
                // extension.
                saveFileDialog.FileName = ApiClient.Instance.Auth.CyvanixId;
                saveFileDialog.CheckPathExists = true;
                saveFileDialog.OverwritePrompt = true;
                saveFileDialog.DefaultExt = ".asc";
                saveFileDialog.Filter = "ASCII armored data|*.asc";
                bool? result = saveFileDialog.ShowDialog();

                // ShowDialog returns a nullable bool; only an explicit true continues, and a
                // cancelled dialog does nothing.
                if (result == true)
                {
                    string file = saveFileDialog.FileName;
                    string directoryName = Path.GetDirectoryName(file);
                    // The dialog already confirmed overwriting, so an existing file is removed
                    // before the new text is written.
                    if (File.Exists(file))
                        File.Delete(file);
                    if (!Directory.Exists(directoryName))
                        Directory.CreateDirectory(directoryName);
                    File.WriteAllText(file, PublicKeyText);

                    PopupManager.Main.Popup(
                        "The public key exported to the file.", 
                        5000, 
                        PopupImages.Information, 
                        headerText: "Export succeed");
                }
            }
            catch (Exception exception)
            {
                Logger.Log(exception);
                PopupManager.Main.Popup(
                    "Could not export the public key to file." + Environment.NewLine + "See the log file for details.",
                    5000,
                    PopupImages.Error,
                    headerText: "Export failed");
            }
        }

        public RelayCommand ExportKeyPairToFileCommand
        {
            get
            {
                return _exportKeyPairToFileCommand ??
                       (_exportKeyPairToFileCommand =
                        new RelayCommand(ExportKeyPairToFile));
            }
        }

        /// <summary>
        /// Any existing file at the chosen path is deleted before the key lookups. If the public
        /// key is missing, or the login password cannot open the private key, the CyvanixException
        /// lands in the catch below. The user then gets the 'Export failed' popup, and nothing is
        /// written to that path.
        /// </summary>
        private void ExportKeyPairToFile()
        {
            try
            {
                var saveFileDialog = new SaveFileDialog();
                saveFileDialog.RestoreDirectory = true;
                saveFileDialog.FileName = ApiClient.Instance.Auth.CyvanixId;
                saveFileDialog.CheckPathExists = true;
                saveFileDialog.OverwritePrompt = true;
                saveFileDialog.DefaultExt = ".asc";
                saveFileDialog.Filter = "ASCII armored PGP data|*.asc";
                bool? result = saveFileDialog.ShowDialog();

                if (result == true)
                {
                    string file = saveFileDialog.FileName;
                    string directoryName = Path.GetDirectoryName(file);
                    if (File.Exists(file))
                        File.Delete(file);
                    if (!Directory.Exists(directoryName))
                        Directory.CreateDirectory(directoryName);

                    var pubKey = CyvanixKeyStore.Current.GetPublicKey(ApiClient.Instance.Auth.CyvanixId);
                    if (pubKey == null)
                        throw new CyvanixException("Cannot find user public key.");

                    PgpPrivateKey pgpPrivateKey = CyvanixKeyStore.Current.GetPrivateKey(pubKey.KeyId,
                                                                                    ApiClient.Instance.Auth.Password);
                    if (pgpPrivateKey == null)
                        throw new CyvanixException("Cannot get user private key.");

                    // The public ring is picked by the public key's ID and the secret ring by the
                    // private key's ID, each from its store container.
                    var ringBundle = CyvanixKeyStore.Current.GetContainerPublicKeyRingBundle(pubKey.KeyId);
                    var secretKeyRingBundle = CyvanixKeyStore.Current.GetContainerSecretKeyRingBundle(pgpPrivateKey.KeyId);

                    // Writes two armored blocks into one file, the public ring first and the
                    // secret ring second; ImportKeyPairFromFile reads them back in that same
                    // order. Each ArmoredOutputStream gets its own using so its block is finished
                    // before the next starts. The file was deleted earlier, so OpenWrite starts
                    // empty and no old bytes remain past the new end.
                    using (var fs = File.OpenWrite(file))
                    {
                        using (var armoredOutputStream = new ArmoredOutputStream(fs))
                        {
                            ringBundle.GetPublicKeyRing(pubKey.KeyId).Encode(armoredOutputStream);
                        }
                        using (var armoredOutputStream = new ArmoredOutputStream(fs))
                        {
                            secretKeyRingBundle.GetSecretKeyRing(pgpPrivateKey.KeyId).Encode(armoredOutputStream);
                        }
                    }


                    PopupManager.Main.Popup(
                        "The key pair exported to the file.",
                        5000,
                        PopupImages.Information,
                        headerText: "Export succeed");
                }
            }
            catch (Exception exception)
            {
                Logger.Log(exception);
                PopupManager.Main.Popup(
                    "Could not export the key pair to file." + Environment.NewLine + "See the log file for details.",
                    5000,
                    PopupImages.Error,
                    headerText: "Export failed");
            }
        }


        public RelayCommand ImportKeyPairFromFileCommand
        {
            get
            {
                return _importKeyPairFromFileCommand ??
                       (_importKeyPairFromFileCommand =
                        new RelayCommand(ImportKeyPairFromFile));
            }
        }

        /// <summary>
        /// Parses a public ring and then a secret ring from the chosen file and rewrites each one
        /// as armored text into the account's key files. It then publishes the public key, stores
        /// both keys and unlocks the private view. Any failure is logged and reported as 'Import
        /// failed'.
        /// </summary>
        private void ImportKeyPairFromFile()
        {
            try
            {
                OpenFileDialog open = new OpenFileDialog();
                open.RestoreDirectory = true;
                open.DefaultExt = ".asc";
                open.Filter = "ASCII armored PGP data|*.asc";
                bool? result = open.ShowDialog();

                if (result == true)
                {
                    string file = open.FileName;

                    PgpPublicKeyRing publicKeyRing;
                    PgpSecretKeyRing secretKeyRing;

                    // The public ring must come first in the file, matching ExportKeyPairToFile,
                    // because both rings are parsed from the same decoder stream in sequence.
                    using (Stream fs = File.OpenRead(file))
                    using (Stream inputStream = PgpUtilities.GetDecoderStream(fs))
                    {
                        publicKeyRing = new PgpPublicKeyRing(inputStream);
                        secretKeyRing = new PgpSecretKeyRing(inputStream);
                    }

                    // File.Create truncates or creates, so the account's current key files are
                    // replaced by the imported rings before anything is uploaded.
                    using (var fs = File.Create(PublicKeyFileName))
                    using (var armoredOutputStream = new ArmoredOutputStream(fs))
                    {
                        publicKeyRing.Encode(armoredOutputStream);
                    }

                    using (var fs = File.Create(SecretKeyFileName))
                    using (var armoredOutputStream = new ArmoredOutputStream(fs))
                    {
                        secretKeyRing.Encode(armoredOutputStream);
                    }

                    // Only a non-null response with Succeed false counts as an upload failure; a
                    // null response passes. When this throws, both local files have already been
                    // rewritten, but the store has not yet been changed.
                    var response = ApiClient.Instance.SksSave(File.ReadAllText(PublicKeyFileName));
                    if (response != null && !response.Succeed)
                        throw new CyvanixCryptoException("The generated key was not uploaded to the server.");

                    Logger.Log("The public key for {0} sent to the key exchange server.",
                               ApiClient.Instance.Auth.CyvanixId);

                    CyvanixKeyStore.Current.SavePublicKeyToStore(ApiClient.Instance.Auth.CyvanixId,
                                                             File.ReadAllText(PublicKeyFileName));

                    bool replaceWarning = false;
                    // A stored secret key with the same ID is deleted just before the imported
                    // one is added, so it stays when an earlier step fails. The warning is only
                    // shown; the import continues.
                    foreach (PgpSecretKey secretKey in secretKeyRing.GetSecretKeys())
                    {
                        if (CyvanixKeyStore.Current.SecretKeyExists(secretKey.KeyId))
                        {
                            CyvanixKeyStore.Current.DeleteSecretKey(secretKey.KeyId);
                            replaceWarning = true;
                        }
                    }
                    if (replaceWarning)
                        PopupManager.Main.Popup(
                            "Secret key with the same ID already existed." + Environment.NewLine +
                            "The key you imported overwritten the existing key.",
                            5000,
                            PopupImages.Exclamation,
                            headerText: "Import warning");

                    // Initialize runs after both keys are added, as it does in GenerateKeys and
                    // the constructor, before the key is treated as found.
                    CyvanixKeyStore.Current.AddSecretKeyToStore(File.ReadAllText(SecretKeyFileName));
                    CyvanixKeyStore.Initialize(ApiClient.Instance.Auth.CyvanixId);

                    PopupManager.Main.Popup(
                        "The key pair from file imported successfully.",
                        5000,
                        PopupImages.Information,
                        headerText: "Import succeed");

                    // Marks the key as found, so the next OnActivated lists its details. It also
                    // unlocks the private view with a fresh five-minute timeout and reloads
                    // PublicKeyText from the new file.
                    _mySecretKeyFound = true;
                    PrivateKeyDataAccessible = true;
                    ViewPublicKey();
                }
            }
            catch (Exception exception)
            {
                Logger.Log(exception);
                PopupManager.Main.Popup(
                    "Could not import the key pair from file." + Environment.NewLine + "See the log file for details.",
                    5000,
                    PopupImages.Error,
                    headerText: "Import failed");
            }
        }

        /// <summary>
        /// Takes the password from the PasswordBox passed as the command parameter and clears the
        /// box after the check, whether or not the password opened the key.
        /// </summary>
        public RelayCommand<PasswordBox> ViewPrivateKeyCommand
        {
            get
            {
                return _viewPrivateKeyCommand ?? (_viewPrivateKeyCommand = new RelayCommand<PasswordBox>(pb =>
                    {
                        ViewPrivateKey(pb.Password);
                        pb.Password = "";
                    }));
            }
        }

        /// <summary>
        /// Passes the login password, so the password match in GenerateKeys compares that value
        /// with itself; the user must still confirm, and KeyEmail must still match the login email.
        /// </summary>
        public RelayCommand GenerateKeysCommand
        {
            get
            {
                return _generateKeysCommand ??
                       (_generateKeysCommand = new RelayCommand(() =>
                           {
                               GenerateKeys(ApiClient.Instance.Auth.Password);
                           }));
            }
        }

        #endregion Public members

        #region Private methods


        /// <summary>
        /// Tests the password by reading the private key from SecretKeyFileName. A null key and any
        /// exception both count as a wrong password, so a missing or unreadable file also gives
        /// 'Access denied'. On success the private data is unlocked for five minutes, and the key
        /// itself is not kept.
        /// </summary>
        private void ViewPrivateKey(string password)
        {
            var check = true;
            try
            {
                var privateKey = PgpHelper.ReadPrivateKey(SecretKeyFileName, password);
                check &= privateKey != null;
            }
            catch
            {
                check = false;
            }

            if (check)
            {
                PrivateKeyDataAccessible = true;
            }
            else
            {
                PopupManager.Main.Popup(
                    "The password is not valid for your key pair.",
                    5000,
                    PopupImages.Error,
                    headerText: "Access denied");
            }
        }

        /// <summary>
        /// Volatile because it is set to true on the calling thread and back to false inside the
        /// generation task's finally block.
        /// </summary>
        private volatile bool _generateKeysInProgress;

        public bool GenerateKeysInProgress
        {
            get { return _generateKeysInProgress; }
            set
            {
                _generateKeysInProgress = value;
                OnPropertyChanged(() => GenerateKeysInProgress);
            }
        }

        /// <summary>
        /// Checks run in this order, and each failure returns after a popup: optional confirmation,
        /// non-blank password, non-blank KeyEmail, then a match with the login credentials. Only
        /// after all of them does the slow part start on a background task, so the method returns
        /// before the keys exist.
        /// </summary>
        public void GenerateKeys(string password, bool askConfirmation = true)
        {
            if (askConfirmation &&
                CustomMessageBox.Show(
                    "After you will generate a new key pair" + Environment.NewLine +
                    "this will be the only valid key pair and you will need" + Environment.NewLine +
                    "to import this key pair to all your devices." + Environment.NewLine +
                    "Do you really want to generate a new key pair?",
                    "Confirm key pair generation", MessageBoxButton.YesNo,
                    MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
                return;

            if (string.IsNullOrWhiteSpace(password))
            {
                PopupManager.Main.Popup(
                    "The password should not be empty.",
                    5000,
                    PopupImages.Error,
                    headerText: "Generation failed");
                return;
            }

            if (string.IsNullOrWhiteSpace(KeyEmail))
            {
                PopupManager.Main.Popup(
                    "The email should not be empty.",
                    5000,
                    PopupImages.Error,
                    headerText: "Generation failed");
                return;
            }

            // Trimming goes back through the property, so the bound field loses its surrounding
            // spaces too; for example, ' name ' becomes 'name' before the comparison.
            KeyEmail = KeyEmail.Trim();
            // The email comparison ignores case using invariant culture, while the password
            // comparison is ordinal and case-sensitive.
            if (!string.Equals(KeyEmail, ApiClient.Instance.Auth.Email, StringComparison.InvariantCultureIgnoreCase) ||
                !string.Equals(password, ApiClient.Instance.Auth.Password))
            {
                PopupManager.Main.Popup(
                    "The email and password should be the same as for login.",
                    5000,
                    PopupImages.Error,
                    headerText: "Generation failed");
                return;
            }

            // The key user ID is the CyvanixId followed by the email in angle brackets, e.g. "abc
            // <e-mail>".
            var keyUserId = string.Format("{0} <{1}>",
                                          ApiClient.Instance.Auth.CyvanixId,
                                          KeyEmail);

            // Set before the task starts and cleared in the task's finally, so the flag covers
            // both success and failure.
            GenerateKeysInProgress = true;
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                PopupItem p = null;
                try
                {
                    try
                    {
                        // The previous files are removed before generation starts, so if a later
                        // step fails, neither old file remains under these names.
                        Helper.TryCatchLog(() =>
                        {
                            File.Delete(PublicKeyFileName);
                            File.Delete(SecretKeyFileName);
                        });

                        Logger.Log("Generating new PGP keys for {0}", ApiClient.Instance.Auth.CyvanixId);
                        p = PopupManager.Main.Popup(
                            "Please wait while Kript is generating new PGP key pair.", -1, PopupImages.Information,
                            headerText: "Generating keys");

                        PgpHelper.GenerateKeyForGPG(keyUserId,
                                                    password, SecretKeyFileName, PublicKeyFileName);
                        // This popup is removed explicitly once generation returns, or on failure.
                        PopupManager.Main.RemovePopup(p);

                        Logger.Log("Generated new PGP keys for {0}", ApiClient.Instance.Auth.CyvanixId);

                        // Same upload rule as in the import: a null response is accepted and only
                        // Succeed false throws.
                        var response = ApiClient.Instance.SksSave(File.ReadAllText(PublicKeyFileName));
                        if (response != null && !response.Succeed)
                            throw new CyvanixCryptoException("The generated key was not uploaded to the server.");

                        Logger.Log("The public key for {0} sent to the key exchange server.",
                                   ApiClient.Instance.Auth.CyvanixId);

                        CyvanixKeyStore.Current.SavePublicKeyToStore(ApiClient.Instance.Auth.CyvanixId,
                                                                 File.ReadAllText(PublicKeyFileName));
                        CyvanixKeyStore.Current.AddSecretKeyToStore(File.ReadAllText(SecretKeyFileName));
                        CyvanixKeyStore.Initialize(ApiClient.Instance.Auth.CyvanixId);

                        // These steps run on the task's thread. ViewPublicKey loads the new public
                        // file, and ViewPrivateKey re-reads the new secret file with the same
                        // password to unlock the private view. The panel then moves to the info
                        // tab. KeysProperties is only filled in OnActivated.
                        _mySecretKeyFound = true;
                        ViewPublicKey();
                        ViewPrivateKey(password);
                        NavigateToPanel();
                        SelectedTab = TabInfo;

                        PopupManager.Main.Popup(
                            "Keys generation successfully completed." + Environment.NewLine +
                            "Please don't forget to export the key pair and to import it to the devices you are going to use.",
                            15000,
                            PopupImages.Information,
                            headerText: "Generation completed");
                    }
                    catch (Exception ex)
                    {
                        // Any exception, including the upload failure, is logged, the waiting
                        // popup is removed and an error popup is shown; the finally below still
                        // clears the in-progress flag.
                        Logger.Log("PGP keys generation failed.");
                        Logger.Log(ex);
                        PopupManager.Main.RemovePopup(p);
                        PopupManager.Main.Popup(
                            "Could not generate the keys." + Environment.NewLine +
                            "Please see the log file for the details.",
                            5000,
                            PopupImages.Error,
                            headerText: "Generation failed");
                    }
                }
                finally
                {
                    GenerateKeysInProgress = false;
                }
            });
        }

        private void ViewPublicKey()
        {
            Helper.TryCatchLog(() =>
                {
                    PublicKeyText = File.ReadAllText(PublicKeyFileName);
                });
        }

        #endregion Private members

        public KeysPanelViewModel()
        {
            PanelName = "KeysPanel";
            _mySecretKeyFound = false;
            _keyNotFoundMessage = string.Empty;
            var generateKeys = false;
            try
            {
                // Initialize runs again after the server copy is saved, and it runs even when the
                // server returned blank text.
                CyvanixKeyStore.Initialize(ApiClient.Instance.Auth.CyvanixId);

                // Download public key from server (if no certificate downloaded then generate)
                {
                    var svrPublicKeyAscBytes = ApiClient.Instance.SksGet();
                    // The response bytes are decoded as UTF-8 armored text; blank or
                    // whitespace-only text leaves the local store unchanged.
                    string svrPublicKeyAsc = System.Text.Encoding.UTF8.GetString(svrPublicKeyAscBytes);
                    if (!string.IsNullOrWhiteSpace(svrPublicKeyAsc))
                        CyvanixKeyStore.Current.SavePublicKeyToStore(ApiClient.Instance.Auth.CyvanixId, svrPublicKeyAsc);
                    CyvanixKeyStore.Initialize(ApiClient.Instance.Auth.CyvanixId);
                }

                // No public key in the store after the download means keys are generated later,
                // once the main window's visibility changes.
                var publicKey = CyvanixKeyStore.Current.GetPublicKey(ApiClient.Instance.Auth.CyvanixId);
                if (publicKey == null)
                {
                    generateKeys = true;
                    _mySecretKeyFound = false;
                }
                else
                {
                    // The short ID in the message is the low 32 bits of KeyId in hex: KeyId
                    // 0x1122334455667788 gives '55667788'. The user ID shown is the first one on
                    // the key.
                    var privateKey = CyvanixKeyStore.Current.GetPrivateKey(publicKey.KeyId,
                                                                       ApiClient.Instance.Auth.Password);
                    // A public key whose private key cannot be opened with the login password ends
                    // up here. Only CyvanixException is caught below; its message is kept for the
                    // limited-functionality popup.
                    if (privateKey == null)
                        throw new CyvanixException(string.Format(
                            "We've found your public key {0} for {1}. But corresponding private key not found at your local PC. Please import your existing private key or generate new PGP key pair." +
                            Environment.NewLine +
                            " Please note - you will not be able to retrieve your previous encrypted messages with new PGP key.",
                                                             (publicKey.KeyId & uint.MaxValue).ToString("X"),
                                                             publicKey.GetUserIds().Cast<string>().First()));

                    _mySecretKeyFound = true;
                }
            }
            catch (CyvanixException exception)
            {
                Logger.Log(exception);
                _keyNotFoundMessage = exception.Message;
                _mySecretKeyFound = false;
            }

            // The follow-up waits for the main window's first IsVisibleChanged. runRequired makes
            // the handler act only once, although it stays subscribed. _mySecretKeyFound is read
            // again at that point, so an import made in the meantime suppresses the notice. The
            // generation path hands GenerateKeys the login email and password with no
            // confirmation, so its checks compare login values with themselves.
            if (!_mySecretKeyFound)
            {
                var runRequired = true;
                App.Current.MainWindow.IsVisibleChanged += (_, __) =>
                    {
                        if (runRequired)
                        {
                            runRequired = false;

                            if (generateKeys)
                            {
                                generateKeys = false;
                                KeyEmail = ApiClient.Instance.Auth.Email;
                                GenerateKeys(ApiClient.Instance.Auth.Password, false);
                            }
                            else if (!_mySecretKeyFound)
                            {
                                PopupManager.Main.Popup(
                                    "There is no latest private key for the specified account on this device." +
                                    Environment.NewLine + _keyNotFoundMessage,
                                    -1,
                                    PopupImages.Exclamation,
                                    headerText: "Limited functionality");
                            }
                        }
                    };
            }

            // Loads the public key file into PublicKeyText whichever branch ran above; a later
            // generation calls ViewPublicKey again.
            ViewPublicKey();
        }

        /// <summary>
        /// Runs on each activation and resets KeyEmail to the login email, discarding edits.
        /// KeysProperties gets a new list, which raises the change while the list is still empty;
        /// List&lt;T&gt; raises no notifications for the Adds that follow.
        /// </summary>
        protected override void OnActivated()
        {
            base.OnActivated();

            KeyEmail = ApiClient.Instance.Auth.Email;

            KeysProperties = new List<KeyValuePair<string, string>>();

            // With a usable key, the private data is hidden again and the details are built from
            // the stored public key and its rings.
            if (_mySecretKeyFound)
            {
                PrivateKeyDataAccessible = false;
                SelectedTab = TabPublic;

                var publicKey = CyvanixKeyStore.Current.GetPublicKey(ApiClient.Instance.Auth.CyvanixId);
                var pubRing = CyvanixKeyStore.Current.GetContainerPublicKeyRingBundle(publicKey.KeyId);
                var privRing = CyvanixKeyStore.Current.GetContainerSecretKeyRingBundle(publicKey.KeyId);
                var pub = pubRing.GetPublicKey(publicKey.KeyId);
                var priv = privRing.GetSecretKey(pub.KeyId);

                KeysProperties.Add(new KeyValuePair<string, string>("User ID", pub.GetUserIds().Cast<string>().First()));
                // Both IDs are hex with no zero padding. The long ID is the full 64-bit KeyId and
                // the short ID its low 32 bits, so KeyId 0x000000010000ABCD shows as '10000ABCD'
                // and 'ABCD'.
                KeysProperties.Add(new KeyValuePair<string, string>("Key Long ID",
                                                                    pub.KeyId.ToString("X")));
                KeysProperties.Add(new KeyValuePair<string, string>("Key Short ID",
                                                                    (pub.KeyId & uint.MaxValue).ToString("X")));
                KeysProperties.Add(
                    new KeyValuePair<string, string>("Public Key Fingerprint",
                                                     Helper.GetFingerprintString(pub.GetFingerprint())));
                KeysProperties.Add(
                    new KeyValuePair<string, string>("Created on",
                                                     pub.CreationTime.ToString()));
                // ValidDays of 0 shows 'Never'; otherwise the date is the creation time plus that
                // many days, for example 365 days after creation.
                KeysProperties.Add(
                    new KeyValuePair<string, string>("Expires",
                                                     pub.ValidDays > 0
                                                         ? pub.CreationTime.AddDays(pub.ValidDays).ToShortDateString()
                                                         : "Never"));
            }
            else
            {
                // The setter must run before Stop, because it creates the timer on first use. Stop
                // then cancels the five-minute re-lock the setter just started, so without a
                // secret key the private tab stays open.
                PrivateKeyDataAccessible = true;
                _accessibilityTimeoutTimer.Stop();
                SelectedTab = TabPrivate;

                PopupManager.Main.Popup(
                    "There is no latest private key for the specified account on this device." + Environment.NewLine +
                    _keyNotFoundMessage,
                    -1,
                    PopupImages.Exclamation,
                    headerText: "Limited functionality");
            }
        }
    }
}
