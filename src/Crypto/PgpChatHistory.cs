/*
 * Keeps a per-friend chat log as one line per message in <myId>/history/history_<friendId>.txt,
 * relative to the working directory. AddEntry encrypts each field to the user's own public key,
 * serializes the entry with BinaryFormatter, Base64-encodes it and appends it as a line.
 * ReadLastEntries reverses those steps for the newest lines, unlocking keys through
 * CyvanixKeyStore.Current. The key store must be initialized before construction, because the
 * constructor takes the user's public key from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Cyvanix.Client.Win.Communication;

namespace Cyvanix.Client.Win.Crypto
{
    public class PgpChatHistory
    {
        /// <summary>
        /// Lock taken by AddEntry and ReadLastEntries, so a read on this object never overlaps an
        /// append made through it.
        /// </summary>
        private volatile object _syncRoot;

        private string _fileName;
        private BinaryFormatter _formatter;
        /// <summary>
        /// Found by matching myCyvanixId as a substring of key user ids, so this is the oldest
        /// public key whose user id contains that id.
        /// </summary>
        private PgpPublicKey _myPublicKey;

        public PgpChatHistory(string myCyvanixId, string friendCyvanixId)
        {
            _syncRoot = new object();

            Helper.TryCatchWrap<CyvanixCryptoException>(() =>
            {
                ArgumentChecker.NotEmpty(ArgumentChecker.NotNull(myCyvanixId));
                ArgumentChecker.NotEmpty(ArgumentChecker.NotNull(friendCyvanixId));

                Directory.CreateDirectory(Path.Combine(myCyvanixId, "history"));
                // The file name is built from the friend id as given, so CombineInFolder rejects
                // ids that would escape the history folder.
                _fileName = CombineInFolder(Path.Combine(myCyvanixId, "history"), "history_" + friendCyvanixId + ".txt");

                // An empty file is created up front so that ReadAllLines succeeds before the first
                // message is written.
                if (!File.Exists(_fileName))
                    File.Create(_fileName).Close();
                // The binder limits deserialization to PgpChatEntry.
                _formatter = new BinaryFormatter { Binder = new ChatEntryBinder() };
                _myPublicKey = CyvanixKeyStore.Current.GetPublicKey(myCyvanixId);
            });
        }

        private static string CombineInFolder(string folder, string fileName)
        {
            string combined = Path.Combine(folder, fileName);
            string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(combined).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("File name points outside its folder: " + fileName);
            return combined;
        }

        /// <summary>
        /// Each field is expected to be Base64 already. The decoded bytes are encrypted with CAST5
        /// to pk, and the ciphertext is re-encoded as Base64. Reading it back needs the secret key
        /// that matches pk.
        /// </summary>
        private string EncryptBase64(string data, PgpPublicKey pk)
        {
            string res = data;

            // A field that cannot be encrypted throws, so AddEntry writes nothing in the clear.
            Helper.TryCatchWrap<CyvanixCryptoException>(() =>
            {
                byte[] bytes = Convert.FromBase64String(data);
                byte[] encryptedDataBytes = PgpHelper.Encrypt(bytes, pk, null, SymmetricKeyAlgorithmTag.Cast5, false, true);

                res = Convert.ToBase64String(encryptedDataBytes);
            });

            return res;
        }

        /// <summary>
        /// Returns the input unchanged when no secret key matches the recipient id or when any step
        /// fails (the failure is logged). The caller can therefore receive ciphertext Base64
        /// instead of plain Base64.
        /// </summary>
        private string DecryptBase64(string data)
        {
            string res = data;

            Helper.TryCatchLog(() =>
                {
                    byte[] bytes = Convert.FromBase64String(data);
                    PgpPublicKeyEncryptedData pubEncData = PgpHelper.GetPgpPublicKeyEncryptedData(bytes);

                    if (CyvanixKeyStore.Current.SecretKeyExists(pubEncData.KeyId))
                    {
                        PgpPrivateKey pk;
                        // The saved password is passed only while the key is still locked; after
                        // that the cached private key is used.
                        if (CyvanixKeyStore.Current.PrivateKeyRequiresPassword(pubEncData.KeyId))
                            pk = CyvanixKeyStore.Current.GetPrivateKey(pubEncData.KeyId, ApiClient.Instance.Auth.Password);
                        else
                            pk = CyvanixKeyStore.Current.GetPrivateKey(pubEncData.KeyId);
                        
                        byte[] decryptedDataBytes = PgpHelper.Decrypt(bytes, pk);

                        res = Convert.ToBase64String(decryptedDataBytes);
                    }
                });

            return res;
        }

        public void AddEntry(PgpChatEntry entry)
        {
            lock (_syncRoot)
            {
                Helper.TryCatchWrap<CyvanixCryptoException>(() =>
                {
                    PgpChatEntry encryptedChatEntry = new PgpChatEntry
                    {
                        AuthorCyvanixId = EncryptBase64(entry.AuthorCyvanixId, _myPublicKey),
                        Message = EncryptBase64(entry.Message, _myPublicKey),
                        Timestamp = EncryptBase64(entry.Timestamp, _myPublicKey)
                    };
                    // The entry is serialized and Base64-encoded so that it fits on one text line,
                    // because Base64 contains no line breaks.
                    MemoryStream stream = new MemoryStream();
                    _formatter.Serialize(stream, encryptedChatEntry);
                    string line = Convert.ToBase64String(stream.ToArray());

                    File.AppendAllLines(_fileName, new string[] { line } );
                });
            }
        }

        public IList<PgpChatEntry> ReadLastEntries(int maxNumber = 36)
        {
            List<PgpChatEntry> res = new List<PgpChatEntry>();

            lock (_syncRoot)
            {
                // A line that cannot be read is logged and skipped; the lines after it are still read.
                Helper.TryCatchLog(() =>
                    {
                        string[] lines = File.ReadAllLines(_fileName);

                        for (int i = Math.Max(0, lines.Length - maxNumber); i < lines.Length; i++)
                        {
                            string line = lines[i];

                            Helper.TryCatchLog(() =>
                            {
                                byte[] bytes = Convert.FromBase64String(line);
                                // Any other serialized type is refused by the binder, and its line
                                // is skipped.
                                PgpChatEntry encryptedChatEntry = (PgpChatEntry)_formatter.Deserialize(new MemoryStream(bytes));
                                PgpChatEntry chatEntry = new PgpChatEntry
                                {
                                    AuthorCyvanixId = DecryptBase64(encryptedChatEntry.AuthorCyvanixId),
                                    Message = DecryptBase64(encryptedChatEntry.Message),
                                    Timestamp = DecryptBase64(encryptedChatEntry.Timestamp)
                                };

                                res.Add(chatEntry);
                            });
                        }
                    });
            }

            return res;
        }

        /// <summary>
        /// Accepts only PgpChatEntry, matched by full type name whatever the assembly name, so a
        /// history line can only ever produce a PgpChatEntry.
        /// </summary>
        private sealed class ChatEntryBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(PgpChatEntry).FullName)
                    return typeof(PgpChatEntry);
                throw new SerializationException("Unexpected type in chat history: " + typeName);
            }
        }
    }
}
