/*
 * Keeps one account's OpenPGP keys on disk in a folder named after the account id under the
 * working directory, and mirrors them in memory for lookup by key id or user id. Initialize builds
 * the shared Current instance. Its constructor creates the folders, reads every public and secret
 * key file, then tries to unlock the key named by latest.secret with the signed-in password.
 * Public keys are indexed by id and by creation time. Secret keys stay locked until the first
 * GetPrivateKey, which caches the extracted private key. Current stays null until Initialize has
 * run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Cyvanix.Client.Win.Communication;

namespace Cyvanix.Client.Win.Crypto
{
    public class CyvanixKeyStore
    {
        /// <summary>
        /// Lock shared by Initialize and the Current getter, so a reader waits while a new store is
        /// still being built.
        /// </summary>
        private static object _classSync = new object();
        private static CyvanixKeyStore _current;
        public static CyvanixKeyStore Current
        {
            get { lock (_classSync) return _current; }
            private set { _current = value; }
        }

        /// <summary>
        /// Replaces the shared store with a new one for the given id. The whole constructor, disk
        /// reads included, runs inside the lock, so concurrent Current reads block until loading
        /// finishes. A null or whitespace id is rejected before the lock is taken.
        /// </summary>
        public static void Initialize(string cyvanixId)
        {
            ArgumentChecker.NotWhitespace(ArgumentChecker.NotNull(cyvanixId));

            lock (_classSync)
                Current = new CyvanixKeyStore(cyvanixId);
        }

        /// <summary>
        /// Folder layout is &lt;working dir&gt;/&lt;id&gt;/keys/public and &lt;working
        /// dir&gt;/&lt;id&gt;/keys/secret; the constructor sets these once.
        /// </summary>
        private string _userFolder;
        private string _keysFolder;
        private string _publicKeysFolder;
        private string _secretKeysFolder;

        /// <summary>
        /// Public keys ordered by creation time, oldest first; GetPublicKey(string) walks them in
        /// that order.
        /// </summary>
        private SortedList<DateTime, PgpPublicKey> _publicKeySortedList;

        private List<PgpPublicKey> _publicKeyList;
        private List<PgpSecretKey> _secretKeyList;
        private List<PgpPrivateKey> _privateKeyList;

        /// <summary>
        /// Every map is keyed by OpenPGP key id, so a later key with the same id overwrites the
        /// earlier entry while the lists keep both.
        /// </summary>
        private Dictionary<long, PgpPublicKey> _publicKeyDic;
        private Dictionary<long, PgpPublicKeyRingBundle> _publicKRBDic;
        private Dictionary<long, PgpSecretKeyRingBundle> _secretKRBDic;
        private Dictionary<long, PgpSecretKey> _secretKeyDic;
        /// <summary>
        /// Cache of private keys already extracted from secret keys, so each key needs its password
        /// at most once per store instance.
        /// </summary>
        private Dictionary<long, PgpPrivateKey> _privateKeyDic;
        /// <summary>
        /// Records which file each secret key came from, so DeleteSecretKey can remove it from
        /// disk.
        /// </summary>
        private Dictionary<long, string> _secretKeyFiles;

        /// <summary>
        /// Set only when latest.secret exists and unlocks with the current password; otherwise it
        /// stays null.
        /// </summary>
        public PgpPrivateKey MyLatestPrivateKey { get; private set; }
        
        private CyvanixKeyStore(string cyvanixId)
        {
            ArgumentChecker.NotWhitespace(ArgumentChecker.NotNull(cyvanixId));

            Helper.TryCatchWrap<CyvanixCryptoException>(() =>
            {
                ArgumentChecker.NotWhitespace(ArgumentChecker.NotNull(cyvanixId));

                // The path is relative to Environment.CurrentDirectory, so the store's location
                // depends on the process's working directory at construction.
                _userFolder = Path.Combine(Environment.CurrentDirectory, cyvanixId);
                _keysFolder = Path.Combine(_userFolder, "keys");
                _publicKeysFolder = Path.Combine(_keysFolder, "public");
                _secretKeysFolder = Path.Combine(_keysFolder, "secret");

                // CreateDirectory leaves existing folders and their files untouched, so reopening
                // an existing store keeps its keys.
                Directory.CreateDirectory(_userFolder);
                Directory.CreateDirectory(_keysFolder);
                Directory.CreateDirectory(_publicKeysFolder);
                Directory.CreateDirectory(_secretKeysFolder);

                // Must run before the latest.secret step, because GetPrivateKey looks the key up
                // in the secret-key map filled here.
                ReloadKeysFromStore();

                // A missing password, an unreadable file or a wrong password is logged here
                // instead of failing the constructor, and the store then loads with
                // MyLatestPrivateKey left null.
                Helper.TryCatchLog(() =>
                    {
                        string latestPrivateKeyFile = Path.Combine(_keysFolder, "latest.secret");
                        string password = ApiClient.Instance.Auth.Password;
                        if (File.Exists(latestPrivateKeyFile))
                        {
                            // The key read from latest.secret supplies only its KeyId. The stored
                            // copy comes from the matching secret key in the secret folder, which
                            // also caches it. If no secret file holds that id, GetPrivateKey
                            // returns null.
                            PgpPrivateKey latestPrivateKey = PgpHelper.ReadPrivateKey(latestPrivateKeyFile, password);
                            MyLatestPrivateKey = GetPrivateKey(latestPrivateKey.KeyId, password);
                        }
                    });
            });
        }

        private void AddKey(PgpPublicKey key)
        {
            Helper.TryCatchWrap<CyvanixCryptoException>(() =>
            {
                // Keys with the same CreationTime are all kept: the list's comparer never finds
                // two times equal (see ReloadKeysFromStore).
                _publicKeySortedList.Add(key.CreationTime, key);
                _publicKeyList.Add(key);
                _publicKeyDic[key.KeyId] = key;
            });
        }
        /// <summary>
        /// Secret keys stay locked here and are only indexed.
        /// </summary>
        private void AddKey(PgpSecretKey key)
        {
            Helper.TryCatchWrap<CyvanixCryptoException>(() =>
            {
                _secretKeyList.Add(key);
                _secretKeyDic[key.KeyId] = key;
            });
        }
        private void AddKey(PgpPrivateKey key)
        {
            Helper.TryCatchWrap<CyvanixCryptoException>(() =>
            {
                _privateKeyList.Add(key);
                _privateKeyDic[key.KeyId] = key;
            });
        }

        private void ReloadKeysFromStore()
        {
            Helper.TryCatchWrap<CyvanixCryptoException>(() =>
                {
                    // Every collection is rebuilt from scratch, so anything held only in memory,
                    // extracted private keys included, is dropped before the folders are read
                    // again.
                    _publicKeySortedList = new SortedList<DateTime, PgpPublicKey>(
                        Comparer<DateTime>.Create((x, y) => x < y ? -1 : 1));

                    _publicKeyList = new List<PgpPublicKey>();
                    _secretKeyList = new List<PgpSecretKey>();
                    _privateKeyList = new List<PgpPrivateKey>();

                    _publicKeyDic = new Dictionary<long, PgpPublicKey>();
                    _publicKRBDic = new Dictionary<long, PgpPublicKeyRingBundle>();
                    _secretKRBDic = new Dictionary<long, PgpSecretKeyRingBundle>();
                    _secretKeyDic = new Dictionary<long, PgpSecretKey>();
                    _privateKeyDic = new Dictionary<long, PgpPrivateKey>();
                    _secretKeyFiles = new Dictionary<long, string>();

                    // Every file in each folder is read whatever its extension, so a leftover
                    // .public.tmp is loaded too. Public files are read before secret files.
                    foreach (string file in Directory.GetFiles(_publicKeysFolder))
                        LoadPublicKeyFile(file);

                    foreach (string file in Directory.GetFiles(_secretKeysFolder))
                        LoadSecretKeyFile(file);
                });
        }

        private void LoadPublicKeyFile(string fileName)
        {
            Helper.TryCatchWrap<CyvanixCryptoException>(() =>
            {
                // Only the first encryption-capable key in the whole bundle is indexed. The return
                // leaves both loops, so signing-only master keys and any later rings in the file
                // are skipped. The bundle is remembered under that one key's id.
                PgpPublicKeyRingBundle pkrb = PgpHelper.ReadPublicKeyRingBundle(fileName);
                foreach (PgpPublicKeyRing pkr in pkrb.GetKeyRings())
                    foreach (PgpPublicKey pk in pkr.GetPublicKeys())
                        if (pk.IsEncryptionKey)
                        {
                            AddKey(pk);
                            _publicKRBDic[pk.KeyId] = pkrb;
                            return;
                        }
            });
        }
        private void LoadSecretKeyFile(string fileName)
        {
            Helper.TryCatchWrap<CyvanixCryptoException>(() =>
            {
                // Unlike public files, every secret key of every ring is indexed, and each one
                // points back to this file and bundle.
                PgpSecretKeyRingBundle skrb = PgpHelper.ReadSecretKeyRingBundle(fileName);
                foreach (PgpSecretKeyRing skr in skrb.GetKeyRings())
                    foreach (PgpSecretKey sk in skr.GetSecretKeys())
                    {
                        AddKey(sk);
                        _secretKeyFiles[sk.KeyId] = fileName;
                        _secretKRBDic[sk.KeyId] = skrb;
                    }
            });
        }

        /// <summary>
        /// Stores the key under a random file name, so repeated calls never overwrite each other
        /// and several files may hold the same key.
        /// </summary>
        private void AddPublicKeyToStore(string armoredText)
        {
            Helper.TryCatchWrap<CyvanixCryptoException>(() =>
            {
                string keyFileName = Path.Combine(_publicKeysFolder, Guid.NewGuid().ToString() + ".public");
                File.WriteAllText(keyFileName, armoredText);
                LoadPublicKeyFile(keyFileName);
            });
        }

        public void SavePublicKeyToStore(string cyvanixId, string armoredText)
        {
            Helper.TryCatchWrap<CyvanixCryptoException>(() =>
            {
                // cyvanixId becomes part of a file name, so CombineInFolder rejects ids such as
                // "../x" that would land outside the public folder.
                string keyFileName = CombineInFolder(_publicKeysFolder, cyvanixId + ".public");
                string tempKeyFileName = CombineInFolder(_publicKeysFolder, cyvanixId + ".public.tmp");
                File.WriteAllText(tempKeyFileName, armoredText);

                PgpPublicKey pk = PgpHelper.ReadPublicKey(tempKeyFileName);
                // Keyed on key id, not cyvanixId. Sending a known key again only removes the temp
                // file and leaves the existing file alone. A new key is added in memory and its
                // file replaces <cyvanixId>.public.
                if (!PublicKeyExists(pk.KeyId))
                {
                    AddKey(pk);
                    // File.Move throws when the target exists, so the old file is deleted first.
                    if (File.Exists(keyFileName))
                        File.Delete(keyFileName);
                    File.Move(tempKeyFileName, keyFileName);
                }
                else
                {
                    File.Delete(tempKeyFileName);
                }
            });
        }

        /// <summary>
        /// The folder and "../x.public" resolve to a path beside the public folder that lacks the
        /// "...public\" prefix, so the call throws. The appended separator stops a sibling such as
        /// "public2" from passing the prefix test. The comparison ignores case, as Windows paths
        /// do.
        /// </summary>
        private static string CombineInFolder(string folder, string fileName)
        {
            string combined = Path.Combine(folder, fileName);
            string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(combined).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("File name points outside its folder: " + fileName);
            return combined;
        }

        public void AddSecretKeyToStore(string armoredText)
        {
            Helper.TryCatchWrap<CyvanixCryptoException>(() =>
            {
                string keyFileName = Path.Combine(_secretKeysFolder, Guid.NewGuid().ToString() + ".secret");
                File.WriteAllText(keyFileName, armoredText);
                LoadSecretKeyFile(keyFileName);
            });
        }

        /// <summary>
        /// Checks only the in-memory index, so a file dropped into the folder after loading is not
        /// seen until AddSecretKeyToStore or a new store loads it.
        /// </summary>
        public bool SecretKeyExists(long keyId)
        {
            return Helper.TryCatchWrap<CyvanixCryptoException, bool>(() =>
                {
                    return _secretKeyDic.ContainsKey(keyId);
                });
        }

        /// <summary>
        /// Removes the key from disk and from every secret-key index. A failed file delete is only
        /// logged, so the key disappears from memory but comes back at the next load. Unknown ids
        /// change nothing.
        /// </summary>
        public void DeleteSecretKey(long keyId)
        {
            Helper.TryCatchWrap<CyvanixCryptoException>(() =>
            {
                if (_secretKeyFiles.ContainsKey(keyId))
                    Helper.TryCatchLog(() => File.Delete(_secretKeyFiles[keyId]));

                if (_secretKeyFiles.ContainsKey(keyId))
                    _secretKeyFiles.Remove(keyId);
                if (_secretKeyDic.ContainsKey(keyId))
                    _secretKeyDic.Remove(keyId);

                _secretKeyList.RemoveAll(sk => sk.KeyId == keyId);

                if (_secretKRBDic.ContainsKey(keyId))
                    _secretKRBDic.Remove(keyId);
            });
        }

        public bool PublicKeyExists(long keyId)
        {
            return Helper.TryCatchWrap<CyvanixCryptoException, bool>(() =>
                {
                    return _publicKeyDic.ContainsKey(keyId);
                });
        }

        /// <summary>
        /// True only while the key is still locked. Once GetPrivateKey has extracted and cached it,
        /// the result becomes false. An unknown id gives false.
        /// </summary>
        public bool PrivateKeyRequiresPassword(long keyId)
        {
            return Helper.TryCatchWrap<CyvanixCryptoException, bool>(() =>
                {
                    bool privateKeyExists = _privateKeyDic.ContainsKey(keyId);
                    bool secretKeyExists = SecretKeyExists(keyId);
                    return !privateKeyExists && secretKeyExists;
                });
        }

        /// <summary>
        /// The cached private key is returned first. Otherwise the secret key is unlocked with the
        /// password and cached, and null is returned when neither map knows the id. A wrong
        /// password makes ExtractPrivateKey throw, and nothing is cached.
        /// </summary>
        public PgpPrivateKey GetPrivateKey(long keyId, string password = "")
        {
            return Helper.TryCatchWrap<CyvanixCryptoException, PgpPrivateKey>(() =>
                {
                    if (_privateKeyDic.ContainsKey(keyId))
                    {
                        return _privateKeyDic[keyId];
                    }
                    else if (_secretKeyDic.ContainsKey(keyId))
                    {
                        PgpSecretKey sk = _secretKeyDic[keyId];

                        PgpPrivateKey pk = sk.ExtractPrivateKey(password.ToArray());

                        AddKey(pk);

                        return pk;
                    }
                    else
                    {
                        return null;
                    }
                });
        }

        public PgpPublicKey GetPublicKey(long keyId)
        {
            return Helper.TryCatchWrap<CyvanixCryptoException, PgpPublicKey>(() =>
                {
                    if (PublicKeyExists(keyId))
                    {
                        return _publicKeyDic[keyId];
                    }
                    else
                    {
                        return null;
                    }
                });
        }

        /// <summary>
        /// Case-insensitive substring match over every user id of every key, oldest key first, and
        /// the first hit wins. For example, "bob" matches a user id "Bobby" as well as "Bob".
        /// </summary>
        public PgpPublicKey GetPublicKey(string userId)
        {
            return Helper.TryCatchWrap<CyvanixCryptoException, PgpPublicKey>(() =>
                {
                    foreach (KeyValuePair<DateTime, PgpPublicKey> kvpk in _publicKeySortedList)
                    {
                        foreach (string id in kvpk.Value.GetUserIds())
                            if (id.ToLowerInvariant().Contains(userId.ToLowerInvariant()))
                                return kvpk.Value;
                    }

                    return null;
                });
        }

        /// <summary>
        /// Filled only by LoadPublicKeyFile, so a key added through SavePublicKeyToStore is found
        /// here only after a later load.
        /// </summary>
        public PgpPublicKeyRingBundle GetContainerPublicKeyRingBundle(long keyId)
        {
            return Helper.TryCatchWrap<CyvanixCryptoException, PgpPublicKeyRingBundle>(() =>
            {
                if (_publicKRBDic.ContainsKey(keyId))
                {
                    return _publicKRBDic[keyId];
                }
                else
                {
                    return null;
                }
            });
        }

        public PgpSecretKeyRingBundle GetContainerSecretKeyRingBundle(long keyId)
        {
            return Helper.TryCatchWrap<CyvanixCryptoException, PgpSecretKeyRingBundle>(() =>
            {
                if (_secretKRBDic.ContainsKey(keyId))
                {
                    return _secretKRBDic[keyId];
                }
                else
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// Returns the raw armored text of latest.secret, not a parsed key, and File.ReadAllText
        /// throws when that file is absent.
        /// </summary>
        public string GetSecretKey()
        {
            return Helper.TryCatchWrap<CyvanixCryptoException, string>(() =>
                {
                    return File.ReadAllText(Path.Combine(_keysFolder, "latest.secret"));
                });
        }

        /// <summary>
        /// Only names ending in .public match, so .public.tmp leftovers are skipped. Each element
        /// holds one file's full text, in GetFiles order.
        /// </summary>
        public string[] GetPublicKeys()
        {
            return Helper.TryCatchWrap<CyvanixCryptoException, string[]>(() =>
                {
                    List<string> keys = new List<string>();

                    foreach (string file in Directory.GetFiles(_publicKeysFolder, "*.public"))
                        keys.Add(File.ReadAllText(file));

                    return keys.ToArray();
                });
        }
    }
}
