/*
 * Checks a remote service for a newer application version, downloads the matching installer into a
 * local folder, and starts it elevated before shutting the application down. A lazily created
 * singleton owns an hourly timer. Each check pauses the timer and compares the version from an XML
 * info file with the running version. It then prompts through a popup or a message box and
 * downloads to a temporary file that is renamed on success. The timer restarts when the check
 * ends. Most steps run inside Helper.TryCatchWrap or Helper.TryCatchLog.
 */
#region

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;
using Cyvanix.Client.Win.Controls;
using Timer = System.Timers.Timer;

#endregion

namespace Cyvanix.Client.Win.UpdateServices
{
    [Serializable]
    public class UpdatesInfo
 {
  public string LatestVersion { get; set; }
 }
    public class UpdateManager
    {
        /// <summary>
        /// File names are appended directly to this address, so it must end with a separator for
        /// the URL to be well formed.
        /// </summary>
        private static string UpdateServiceBaseAddress { get { return Settings.Application.UpdateServiceBaseAddress; } }
        /// <summary>
        /// {0} receives Version.ToString(), so version 1.2.3 gives
        /// Kript-for-Windows-install-1.2.3.exe; the same name serves as remote file, local file and
        /// installer to run.
        /// </summary>
        private const string UpdateNameTemplate = "Kript-for-Windows-install-{0}.exe";
        private const string UpdatesInfoFile = @"Kript-for-Windows-UpdatesInfo.xml";

        #region Singleton

        private static volatile object _classSyncRoot = new object();
        private static UpdateManager _instance;

        public static UpdateManager Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both saw null from creating two
                // instances.
                if(_instance == null)
                {
                    lock(_classSyncRoot) {
                        if(_instance == null) _instance = new UpdateManager();
                    }
                }
                return _instance;
            }
        }

        #endregion

        /// <summary>
        /// A relative path, so downloads land under the process's current directory rather than a
        /// fixed location.
        /// </summary>
        private string UpdatesDirectory = "Updates";
        /// <summary>
        /// Serializes creating and disposing the timer between InitializeUpdatesAutoCheck and
        /// CancelUpdatesAutoCheck.
        /// </summary>
        private volatile object _syncRoot = new object();
        private readonly TimeSpan _updatesCheckInterval = TimeSpan.FromHours(1);
        private Timer _updatesCheckTimer;

        private UpdateManager()
        {
            // CreateDirectory does nothing when the folder already exists.
            Helper.TryCatchWrap<UpdateServicesException>(() => {
                Directory.CreateDirectory(UpdatesDirectory);
            });
        }

        /// <summary>
        /// Blocks the calling thread for the whole download of the info file.
        /// </summary>
        public Version GetLatestUpdateVersion()
        {
            return Helper.TryCatchWrap<UpdateServicesException, Version>(() =>
            {
                var updateInfoUrl = new Uri(UpdateServiceBaseAddress + UpdatesInfoFile);

                // Get update info from server
                var updateInfoBytes = new WebClient().DownloadData(updateInfoUrl);

                // Deserialize update info
                var updateInfoSerializer = new XmlSerializer(typeof(UpdatesInfo));
                using(var updateInfoStream = new MemoryStream(updateInfoBytes)) {
                    var updateInfo = (UpdatesInfo) updateInfoSerializer.Deserialize(updateInfoStream);
                    // Version's constructor throws on null or on a malformed string such as "1",
                    // which has fewer than two components.
                    return new Version(updateInfo.LatestVersion);
                }
            });
        }

        /// <summary>
        /// The version lookup runs synchronously; only the file transfer is asynchronous. When the
        /// installer is already on disk, completion is reported at once on the calling thread and
        /// the progress callback is never called.
        /// </summary>
        public void DownloadLatestUpdateAsync(Action<int> progressCallback, Action methodCompletedCallback)
        {
            // Get latest update version

            Version latestUpdateVersion = this.GetLatestUpdateVersion();

            var localFile = Path.Combine(UpdatesDirectory, String.Format(UpdateNameTemplate, latestUpdateVersion));

            // Skip the download if the update is already present
            var downloadIsRequired = Helper.TryCatchWrap<UpdateServicesException, bool>(() => !File.Exists(localFile));
            if(downloadIsRequired)
                DownloadUpdateAsync(latestUpdateVersion, progressCallback, methodCompletedCallback);
            else if(methodCompletedCallback != null)
                methodCompletedCallback();
        }

        public void DownloadUpdateAsync(Version version, Action<int> progressCallback, Action methodCompletedCallback)
        {
            Helper.TryCatchWrap<UpdateServicesException>(() => {
                var updateServiceAddress = new Uri(UpdateServiceBaseAddress + String.Format(UpdateNameTemplate, version));
                var localFile = Path.Combine(UpdatesDirectory, String.Format(UpdateNameTemplate, version));
                var localFileTmp = localFile + ".tmp";

                var client = new WebClient();
                client.DownloadFileCompleted += delegate(object sender, AsyncCompletedEventArgs args) {
                    // A failed download keeps its temporary name, so the caller's File.Exists check finds no installer.
                    if (args.Error == null && !args.Cancelled)
                        File.Move(localFileTmp, localFile);
                    // Progress is forced to 100 and completion is reported even after an error or
                    // cancellation, so callers must test for the final file themselves, as
                    // CheckForUpdates does.
                    if (progressCallback != null) progressCallback(100);
                    if(methodCompletedCallback != null) methodCompletedCallback();
                };
                client.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs args) {
                    {
                        if (progressCallback != null) progressCallback(args.ProgressPercentage);
                    }
                };
                // Returns immediately; the handlers above run later as WebClient raises its
                // progress and completion events.
                client.DownloadFileAsync(updateServiceAddress, localFileTmp);
            });
        }

        public void InstallUpdate(Version version)
        {
            Helper.TryCatchWrap<UpdateServicesException>(() => {
                var updateProcess = new Process();
                updateProcess.StartInfo.FileName = Path.Combine(UpdatesDirectory, String.Format(UpdateNameTemplate, version));
                // The runas verb makes Windows start the installer elevated. If the user declines
                // the prompt, Start throws before the shutdown is queued, so the application keeps
                // running.
                updateProcess.StartInfo.Verb = "runas";
                updateProcess.StartInfo.Arguments = @"/SILENT /NOCANCEL";
                updateProcess.Start();
                // Shutdown is queued on the application dispatcher so that InstallUpdate can be
                // called from timer or download threads.
                App.Current.Dispatcher.BeginInvoke(() => {
                    App.Current.Shutdown(0);
                });
            });
        }
        /// <summary>
        /// Replaces any existing timer with a new hourly one and runs the first check at once on
        /// the calling thread.
        /// </summary>
        public void InitializeUpdatesAutoCheck()
        {
            lock(_syncRoot) {
                Helper.TryCatchWrap<UpdateServicesException>(() => {
                    // Cancel takes _syncRoot again on the same thread; Monitor locks are
                    // re-entrant, so this does not deadlock.
                    this.CancelUpdatesAutoCheck();
                    _updatesCheckTimer = new Timer();
                    _updatesCheckTimer.Interval = _updatesCheckInterval.TotalMilliseconds;
                    _updatesCheckTimer.Enabled = true;
                    // System.Timers.Timer raises Elapsed on a thread-pool thread unless a
                    // SynchronizingObject is set, and none is set here, so timed checks and any
                    // message box they show run off the UI thread.
                    _updatesCheckTimer.Elapsed += (_, __) => CheckForUpdates();
                    // Runs while _syncRoot is held, including any blocking prompt, so a concurrent
                    // CancelUpdatesAutoCheck waits until this check returns.
                    CheckForUpdates();
                });
            }
        }
        public void CancelUpdatesAutoCheck()
        {
            // The unlocked test is only a fast path; it is repeated inside the lock because
            // another thread may clear the field between the two.
            if(_updatesCheckTimer != null) {
                lock(_syncRoot) {
                    Helper.TryCatchWrap<UpdateServicesException>(() => {
                        if(_updatesCheckTimer != null) {
                            _updatesCheckTimer.Stop();
                            _updatesCheckTimer.Close();
                            _updatesCheckTimer = null;
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Pauses the timer for the whole check so a slow download query or an open prompt cannot
        /// overlap the next tick. When showNoNewUpdatesMessage is true, an up-to-date result is
        /// reported to the user instead of passing silently.
        /// </summary>
        public void CheckForUpdates(bool showNoNewUpdatesMessage = false)
        {
            Helper.TryCatchLog(() => {
                if (_updatesCheckTimer != null)
                    _updatesCheckTimer.Stop();
            });
            // Captured here, outside the lambdas, so the frame is taken relative to
            // CheckForUpdates itself, and the log lines below use it.
            var callingFrame = Logger.GetStackFrame(1);
            Helper.TryCatchLog(() =>
            {
                var latestVersion = this.GetLatestUpdateVersion();
                // Components compare in order and a missing component ranks below zero, so 1.2.0
                // counts as newer than 1.2, and 1.3 as newer than 1.2.9.
                if(latestVersion > App.Current.Version)
                {
                    Logger.Log(callingFrame,
                        "A new update version {0} is now available.", latestVersion);

                    var latestUpdateLocalFile = Path.Combine(UpdatesDirectory, String.Format(UpdateNameTemplate, latestVersion));

                    // Shared by the popup click handler and the download completion callback;
                    // WorkCompleted tells the click handler whether the file transfer has
                    // finished.
                    ProgressValue downloadProgress;
                    if (!File.Exists(latestUpdateLocalFile))
                    {
                        downloadProgress = new ProgressValue() {
                            Description = String.Format(
                                "Downloading new application version. Your currently installed application version is {0}. You are downloading the installer version {1}." +
                                                        Environment.NewLine +
                                "You will update the application from version {0} to version {1}",
                                App.Current.Version, latestVersion),
                            WorkCompleted = false,
                            Percentage = 0
                        };

                        // Whichever happens second, the user's click or the end of the download,
                        // starts the install. A click during the download only sets this flag, and
                        // an earlier completion leaves installation to the click.
                        bool installNow = false;
                        {
                            // Without a main popup host, a blocking message box asks instead. The
                            // download below starts whatever the answer; 'No' only defers
                            // installation.
                            if (PopupManager.Main != null)
                            {
                                PopupManager.Main.Popup(String.Format(
                                    "New application version is {0}." + Environment.NewLine +
                                    "Your currently installed application version is {1}." + Environment.NewLine +
                                    "Click this message to install the new version now." + Environment.NewLine +
                                    "Close this message to remind later.",
                                    latestVersion, App.Current.Version), -1, PopupImages.Exclamation, (_, __) =>
                                    {
                                        installNow = true;
                                        if (downloadProgress.WorkCompleted)
                                            InstallUpdate(latestVersion);
                                    }, headerText: "Kript updates", opacity: 0.95);
                            }
                            else
                                installNow =
                                    CustomMessageBox.Show(
                                        String.Format("New application version is {0}." + Environment.NewLine +
                                                      "Your currently installed application version is {1}." + Environment.NewLine +
                                                      "Press 'Yes' to download the new version from internet and install the new version now." + Environment.NewLine +
                                                      "Press 'No' to download and install the new version later.", 
                                                      latestVersion, App.Current.Version), 
                                                      "Update the application now?", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                                    MessageBoxResult.Yes;
                        }


                        Logger.Log(callingFrame,
                                "A new update version {0} is not present on this machine. Downloading...",
                                latestVersion);

                        // The progress bar reflects downloadProgress, whose Percentage the
                        // progress callback below keeps updating.
                        ProgressBar.ShowProgress(downloadProgress);

                        DownloadUpdateAsync(latestVersion, (progress) => {
                                downloadProgress.Percentage = progress;
                            }, delegate {
                                   downloadProgress.WorkCompleted = true;
                                   Logger.Log("A new update version {0} successfully downloaded.", latestVersion);
                                   // Completion is reported for failed transfers too, so only the
                                   // presence of the renamed file shows that the download
                                   // succeeded.
                                   if(File.Exists(latestUpdateLocalFile)) {
                                       Logger.Log("A new update version {0} passed integrity checks and going to be installed.", latestVersion);
                                       if (installNow)
                                           InstallUpdate(latestVersion);
                                   }
                               });
                    }
                    else
                    {
                        // The installer is already on disk, so nothing is downloaded, and
                        // installation starts only when the user clicks the popup or answers Yes.
                        Logger.Log(callingFrame,
                            "A new update version {0} is already present on this machine.", latestVersion);
                        Logger.Log("A new update version {0} passed integrity checks and going to be installed.", latestVersion);
                        if (PopupManager.Main != null)
                            PopupManager.Main.Popup(String.Format(
                                "New application version is {0}." + Environment.NewLine +
                                "Your currently installed application version is {1}." + Environment.NewLine +
                                "Click this message to install the new version now." + Environment.NewLine +
                                "Close this message to remind later.",
                                latestVersion, App.Current.Version), -1, PopupImages.Exclamation, (_, __) => InstallUpdate(latestVersion),
                                headerText: "Kript updates", opacity: 0.95);
                        else if (CustomMessageBox.Show(
                                     String.Format("New application version is {0}." + Environment.NewLine +
                                                   "Your currently installed application version is {1}." + Environment.NewLine +
                                                   "Press 'Yes' to install the new version now." + Environment.NewLine +
                                                   "Press 'No' to install the new version later.",
                                                   latestVersion, App.Current.Version),
                                     "Update the application now?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            InstallUpdate(latestVersion);
                    }
                }
                else
                {
                    // When this is false, an up-to-date check stays silent, which keeps hourly
                    // timer checks from showing a message.
                    if (showNoNewUpdatesMessage)
                    {
                        var noNewUpdateMessage = String.Format(
                            "You have the latest version {0}." + Environment.NewLine +
                            "No need to update.", App.Current.Version);
                        var noNewUpdateTitle = "Kript updates";
                        if (PopupManager.Main != null)
                            PopupManager.Main.Popup(noNewUpdateMessage, 5000, PopupImages.Information, headerText: noNewUpdateTitle, opacity: 0.95);
                        else
                            CustomMessageBox.Show(noNewUpdateMessage, noNewUpdateTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);                       

                    }
                }
            });
            // Stopping and then starting resets the interval, so the next automatic check comes a
            // full hour after this one ends. If the timer was cancelled or never created, the
            // field is null and nothing restarts.
            Helper.TryCatchLog(() =>
            {
                if (_updatesCheckTimer != null)
                {
                    _updatesCheckTimer.Stop();
                    _updatesCheckTimer.Start();
                }
            });
        }

    }
}
