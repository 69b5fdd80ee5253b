/*
 * Plays short notification sounds through one lazily created shared instance. The constructor
 * queues creation of one WPF MediaPlayer per sound on the application dispatcher. Each public
 * method passes its player to Play, which queues a restart of that sound on the same dispatcher,
 * but only while Enabled is true.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Cyvanix.Client.Win.Sounds {
    public class SoundNotification {
        private static volatile object _classSyncRoot = new object();

        private MediaPlayer _messageReceived;

        private MediaPlayer _messageSent;

        private MediaPlayer _loggedIn;

        private MediaPlayer _loggedOut;

        private MediaPlayer _vpnConnected;

        private static SoundNotification _instance;

        public static SoundNotification Instance {
            get {
                // The second null check inside the lock stops two threads that both saw null from
                // each creating an instance.
                if (_instance == null)
                    lock (_classSyncRoot) {
                        if (_instance == null)
                            _instance = new SoundNotification();
                    }
                return _instance;
            }
        }

        private SoundNotification() {
            var dispatcher = App.Current.Dispatcher;

            // Players are built on the dispatcher thread that later plays them, and the fields
            // stay unset until this queued work runs.
            dispatcher.BeginInvoke(() => {
                _messageReceived = CreatePlayer("msg_received.wav");
                _messageSent = CreatePlayer("msg_sent.wav");
                _loggedIn = CreatePlayer("logged_in.wav");
                _loggedOut = CreatePlayer("logout.wav");
                _vpnConnected = CreatePlayer("openvpn_connection_established.wav");
            });
        }

        private bool _enabled;

        public bool Enabled {
            get { return _enabled; }
            set { _enabled = value; }
        }

        private MediaPlayer CreatePlayer(string fileName) {
            return Helper.TryCatchIgnore(() => {
                var mediaPlayer = new MediaPlayer();
                // MediaPlayer volume runs from 0 to 1, so 0.4 plays at 40 percent.
                mediaPlayer.Volume = 0.4;
                mediaPlayer.Open(new Uri(Path.Combine(App.Current.BaseDirectory, "Sounds/Data", fileName)));
                return mediaPlayer;
            });
        }

        private void Play(MediaPlayer mp) {
            // Enabled is read when Play is called, not when the queued work runs.
            if (Enabled)
                App
                    .Current
                    .Dispatcher
                    .BeginInvoke(() => {
                        Helper.TryCatchIgnore(
                            () => {
                                // Stop rewinds to the start, so a sound that is still playing or
                                // has already finished replays from the beginning.
                                mp.Stop();
                                mp.Play();
                            }
                            );
                    })
                    ;
        }

        public void MessageReceived() {
            Play(_messageReceived);
        }

        public void MessageSent() {
            Play(_messageSent);
        }

        public void LoggedIn() {
            Play(_loggedIn);
        }

        public void LoggedOut() {
            Play(_loggedOut);
        }

        public void VpnConnected() {
            Play(_vpnConnected);
        }
    }
}
