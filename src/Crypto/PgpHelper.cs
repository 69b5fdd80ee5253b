/*
 * Generates, loads and uses OpenPGP keys through BouncyCastle: it creates an RSA signing master
 * key with an encryption subkey and writes both rings as ASCII armor, reads keys or key-ring
 * bundles from files, and encrypts or decrypts byte arrays, strings and files. Encryption nests a
 * literal-data packet inside a compressed packet inside a public-key encrypted packet, with one
 * session-key entry per recipient key. Decryption finds the encrypted-data entry for a key id,
 * opens it with the private key and unwraps the compressed and literal layers. The string
 * overloads convert to and from UTF-8 and delegate to the byte-array methods, and the key-ring
 * overloads extract a private key first and then call the single-key method. Every public method
 * runs its body inside Helper.TryCatchWrap.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;

namespace Cyvanix.Client.Win.Crypto
{
    /// <summary>
    /// Holds no fields, so separate calls share nothing but the files, streams and keys passed in.
    /// </summary>
    public static class PgpHelper
    {
        /// <summary>
        /// Generate a key pair and save it to a file, compatible to GnuPG.
        /// Public key is encoded in ASCII Armor.
        /// </summary>
        /// <param name="username">Username for private/public key</param>
        /// <param name="password">Password for accessing private key</param>
        /// <param name="secretKeyFileName">Filename for saving private key</param>
        /// <param name="publicKeyFileName">Filename for saving public key</param>
        public static void GenerateKeyForGPG(string username, string password,
            string secretKeyFileName, string publicKeyFileName)
        {
            // These guards run before TryCatchWrap, so they act on bad arguments before any key is
            // generated or any file is created.
            username.NotNull().NotWhitespace();
            password.NotNull().NotWhitespace();
            secretKeyFileName.NotNull().NotWhitespace();
            publicKeyFileName.NotNull().NotWhitespace();

            Helper.TryCatchWrap<CyvanixCryptoException>(() =>
            {
                // One generator produces both pairs below, so the master key and the subkey are
                // independent 2048-bit RSA keys with public exponent 0x13 and prime-test certainty
                // 8.
                var kpg = new RsaKeyPairGenerator();
                kpg.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x13),
                                new SecureRandom(), 2048, 8));

                // Create the master (signing) key.
                var masterKeySubpacketGenerator = new PgpSignatureSubpacketGenerator();
                // The false argument marks each subpacket as non-critical. The flags limit the
                // master key to signing and certifying, and each preference list is ordered
                // strongest first.
                masterKeySubpacketGenerator.SetKeyFlags(false, (int)(PgpKeyFlags.CanSign | PgpKeyFlags.CanCertify));
                masterKeySubpacketGenerator.SetPreferredSymmetricAlgorithms(false, new[]
            {
                (int) SymmetricKeyAlgorithmTag.Aes256,
                (int) SymmetricKeyAlgorithmTag.Aes192,
                (int) SymmetricKeyAlgorithmTag.Aes128,
                (int) SymmetricKeyAlgorithmTag.Cast5
            });
                masterKeySubpacketGenerator.SetPreferredHashAlgorithms(false, new[]
            {
                (int) HashAlgorithmTag.Sha512,
                (int) HashAlgorithmTag.Sha384,
                (int) HashAlgorithmTag.Sha256,
                (int) HashAlgorithmTag.Sha224
            });
                masterKeySubpacketGenerator.SetPreferredCompressionAlgorithms(false, new[]
            {
                (int) CompressionAlgorithmTag.ZLib,
                (int) CompressionAlgorithmTag.BZip2,
                (int) CompressionAlgorithmTag.Zip,
                (int) CompressionAlgorithmTag.Uncompressed
            });

                // Create the encrypted part key.
                var encryptionKeySubpacketGenerator = new PgpSignatureSubpacketGenerator();
                // The subkey's binding signature carries only the two encryption flags.
                encryptionKeySubpacketGenerator.SetKeyFlags(false, (int)(PgpKeyFlags.CanEncryptCommunications | PgpKeyFlags.CanEncryptStorage));

                // Both pairs share one creation time; creation time is hashed into each key's
                // fingerprint and therefore its key id.
                var utcDateTime = DateTime.UtcNow;

                var masterKp = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, kpg.GenerateKeyPair(), utcDateTime);
                var encKp = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, kpg.GenerateKeyPair(), utcDateTime);

                // Binds username to the master key with a positive certification. The secret key
                // material is protected with AES-256 keyed from the password, and true requests a
                // SHA-1 checksum over it.
                var secretKeyRingGenerator = new PgpKeyRingGenerator(
                    PgpSignature.PositiveCertification,
                    masterKp,
                    username,
                    SymmetricKeyAlgorithmTag.Aes256,
                    password.ToCharArray(),
                    true,
                    masterKeySubpacketGenerator.Generate(),
                    null,
                    new SecureRandom());

                // The binding signature is made with the master key held by the generator, so the
                // subkey must be added before either ring is generated.
                secretKeyRingGenerator.AddSubKey(encKp, encryptionKeySubpacketGenerator.Generate(), null);

                // Both rings come from one generator, so they contain the same master key and
                // subkey with matching key ids.
                var publicKeyRing = secretKeyRingGenerator.GeneratePublicKeyRing();
                var secretKeyRing = secretKeyRingGenerator.GenerateSecretKeyRing();

                // File.Create overwrites any existing file. The armor stream is disposed first so
                // its checksum and footer reach os before the file closes.
                using (var os = File.Create(secretKeyFileName))
                {
                    using (var aos = new ArmoredOutputStream(os))
                    {
                        secretKeyRing.Encode(aos);
                    }
                }

                using (var os = File.Create(publicKeyFileName))
                {
                    using (var aos = new ArmoredOutputStream(os))
                    {
                        publicKeyRing.Encode(aos);
                    }
                }
            });
        }

        /// <summary>
        /// Read a PGP public key
        /// </summary>
        public static PgpPublicKey ReadPublicKey(string publicKeyFileName)
        {
            publicKeyFileName.NotNull().NotWhitespace();

            // Scans rings and keys in file order and returns the first key whose IsEncryptionKey
            // is true; nothing after it is examined. GetDecoderStream accepts either armored or
            // binary input.
            return Helper.TryCatchWrap<CyvanixCryptoException, PgpPublicKey>(() =>
            {
                using (var inputStream = File.OpenRead(publicKeyFileName))
                {
                    using (var stream = PgpUtilities.GetDecoderStream(inputStream))
                    {
                        var pgpPubRingBundle = new PgpPublicKeyRingBundle(stream);
                        foreach (PgpPublicKeyRing kRing in pgpPubRingBundle.GetKeyRings())
                        {
                            foreach (PgpPublicKey k in kRing.GetPublicKeys())
                            {
                                if (k.IsEncryptionKey)
                                {
                                    return k;
                                }
                            }
                        }
                    }
                }

                // Reached when no ring holds an encryption-capable key, which includes an empty
                // file.
                throw new ArgumentException("There is no public key in the key ring.");
            });
        }

        /// <summary>
        /// Read a PGP public key ring
        /// </summary>
        public static PgpPublicKeyRingBundle ReadPublicKeyRingBundle(string fileName)
        {
            fileName.NotNull().NotEmpty();

            // The bundle is built from the decoded stream before the using blocks close the file,
            // so the returned object does not depend on the file staying open.
            return Helper.TryCatchWrap<CyvanixCryptoException, PgpPublicKeyRingBundle>(() =>
            {
                using (var inputStream = File.OpenRead(fileName))
                {
                    using (var stream = PgpUtilities.GetDecoderStream(inputStream))
                    {
                        return new PgpPublicKeyRingBundle(stream);
                    }
                }
            });
        }

        /// <summary>
        /// Read a PGP private key
        /// </summary>
        public static PgpPrivateKey ReadPrivateKey(string secretKeyFileName, string password)
        {
            secretKeyFileName.NotNull().NotWhitespace();
            password.NotNull().NotWhitespace();

            return Helper.TryCatchWrap<CyvanixCryptoException, PgpPrivateKey>(() =>
            {
                using (var inputStream = File.OpenRead(secretKeyFileName))
                {
                    using (var stream = PgpUtilities.GetDecoderStream(inputStream))
                    {
                        var pgpSec = new PgpSecretKeyRingBundle(stream);

                        // Each secret key is unlocked in ring order with the same password. The
                        // first one that yields a private key is returned, and later keys are
                        // never tried.
                        foreach (PgpSecretKeyRing kRing in pgpSec.GetKeyRings())
                        {
                            foreach (PgpSecretKey k in kRing.GetSecretKeys())
                            {
                                var pvt = k.ExtractPrivateKey(password.ToCharArray());

                                if (pvt.Key.IsPrivate)
                                {
                                    return pvt;
                                }
                            }
                        }
                    }
                }

                throw new ArgumentException("There is no private key in the key ring.");
            });
        }

        /// <summary>
        /// Read a PGP private key ring
        /// </summary>
        public static PgpSecretKeyRingBundle ReadSecretKeyRingBundle(string secretKeyFileName)
        {
            secretKeyFileName.NotNull().NotWhitespace();

            // Returns every secret ring in the file still locked; keys are unlocked later with
            // ExtractPrivateKey.
            return Helper.TryCatchWrap<CyvanixCryptoException, PgpSecretKeyRingBundle>(() =>
            {
                using (var inputStream = File.OpenRead(secretKeyFileName))
                {
                    using (var stream = PgpUtilities.GetDecoderStream(inputStream))
                    {
                        return new PgpSecretKeyRingBundle(stream);
                    }
                }
            });
        }

        /// <summary>
        /// Encrypt text message with public key, comptiable to GnuPG.
        /// </summary>
        public static string EncryptToArmoredMessage(string message, PgpPublicKey encKey)
        {
            return Helper.TryCatchWrap<CyvanixCryptoException, string>(() =>
            {
                // With no file name, the literal packet is named with a new GUID. Because armor is
                // on, the returned bytes are ASCII text, so decoding them as UTF-8 gives the
                // armored message unchanged.
                var encrypted = Encrypt(Encoding.UTF8.GetBytes(message), encKey, null, SymmetricKeyAlgorithmTag.Cast5, true, true);
                return Encoding.UTF8.GetString(encrypted);
            });
        }

        /// <summary>
        /// Encrypt text message with several public keys, comptiable to GnuPG.
        /// </summary>
        public static string EncryptToArmoredMessage(string message, PgpPublicKey[] encKeys)
        {
            return Helper.TryCatchWrap<CyvanixCryptoException, string>(() =>
            {
                // Each key in encKeys gets its own session-key entry, so any single matching
                // private key can decrypt the result.
                var encrypted = Encrypt(Encoding.UTF8.GetBytes(message), encKeys, null, SymmetricKeyAlgorithmTag.Cast5, true, true);
                return Encoding.UTF8.GetString(encrypted);
            });
        }

        /// <summary>
        /// Decrypt message with private key
        /// </summary>
        public static string DecryptFromArmoredMessage(string armoredMessage, PgpPrivateKey privateKey)
        {
            return Helper.TryCatchWrap<CyvanixCryptoException, string>(() =>
            {
                // The armored text goes back to bytes; the decoder stream inside the lookup
                // removes the armor. The plaintext is read as UTF-8, matching how
                // EncryptToArmoredMessage encoded it.
                var decrypted = Decrypt(Encoding.UTF8.GetBytes(armoredMessage), privateKey);
                return Encoding.UTF8.GetString(decrypted);
            });
        }

        /// <summary>
        /// Decrypt message with PGP private key ring
        /// </summary>
        public static string DecryptFromArmoredMessage(string armoredMessage, PgpSecretKeyRingBundle secretKeyRingBundle, string password)
        {
            return Helper.TryCatchWrap<CyvanixCryptoException, string>(() =>
            {
                // The ring overload chooses the secret key from the message's first recipient
                // entry.
                var decrypted = Decrypt(Encoding.UTF8.GetBytes(armoredMessage), secretKeyRingBundle, password);
                return Encoding.UTF8.GetString(decrypted);
            });
        }

        /// <summary>
        /// Encrypt some data with key
        /// </summary>
        public static byte[] Encrypt(byte[] clearData, PgpPublicKey encKey, string fileName, SymmetricKeyAlgorithmTag algorithm, bool armor, bool withIntegrityCheck)
        {
            clearData.NotNull();
            encKey.NotNull();

            return Helper.TryCatchWrap<CyvanixCryptoException, byte[]>(() =>
            {
                // Wraps the single key in an array so that both overloads share one encoding path.
                return Encrypt(clearData, new[] { encKey }, fileName, algorithm, armor, withIntegrityCheck);
            });
        }

        /// <summary>
        /// Encrypt some data with keys
        /// </summary>
        public static byte[] Encrypt(byte[] clearData, PgpPublicKey[] encKeys, string fileName, SymmetricKeyAlgorithmTag algorithm, bool armor, bool withIntegrityCheck)
        {
            clearData.NotNull();
            encKeys.NotNull();

            return Helper.TryCatchWrap<CyvanixCryptoException, byte[]>(() =>
            {
                // The literal packet needs a non-blank name, and Compress's guard checks for one.
                // A blank or null fileName is therefore replaced here with a fresh GUID string.
                if (string.IsNullOrWhiteSpace(fileName))
                    fileName = Guid.NewGuid().ToString();

                // Compression is done fully in memory first, so its exact length is known for the
                // encrypted packet header below.
                var compressedData = Compress(clearData, fileName, CompressionAlgorithmTag.Zip);
                var encryptedStream = new MemoryStream();
                // encryptedStream keeps a reference to the raw buffer, so it can still be read
                // after the armor wrapper is closed.
                Stream stream = encryptedStream;

                if (armor)
                {
                    stream = new ArmoredOutputStream(stream);
                }

                // One session key is generated for this call, and AddMethod encrypts it once for
                // each recipient key.
                var encryptedDataGenerator = new PgpEncryptedDataGenerator(algorithm, withIntegrityCheck, new SecureRandom());
                foreach (var encKey in encKeys)
                    encryptedDataGenerator.AddMethod(encKey);

                // Opening with a length writes a definite-length packet, so exactly
                // compressedData.Length bytes must be written before Close, as the next line does.
                Stream encryptedOut = encryptedDataGenerator.Open(stream, compressedData.Length);
                encryptedOut.Write(compressedData, 0, compressedData.Length);
                // Closing finishes the encrypted packet, including its integrity packet when
                // withIntegrityCheck is true. Only after that may the armor stream be closed to
                // write its footer.
                encryptedOut.Close();

                if (armor)
                {
                    stream.Close();
                }

                // MemoryStream.ToArray works even after the stream has been closed.
                return encryptedStream.ToArray();
            });
        }

        /// <summary>
        /// Builds the two inner layers. A binary literal-data packet named fileName and stamped
        /// with the current UTC time is nested inside a compressed-data packet written to memory.
        /// </summary>
        private static byte[] Compress(byte[] clearData, string fileName, CompressionAlgorithmTag algorithm)
        {
            clearData.NotNull();
            fileName.NotNull().NotWhitespace();

            return Helper.TryCatchWrap<CyvanixCryptoException, byte[]>(() =>
            {
                var outputStream = new MemoryStream();

                var cComData = new PgpCompressedDataGenerator(algorithm);
                Stream cos = cComData.Open(outputStream); // open it with the final destination
                PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();

                Stream pOut = lData.Open(
                    cos, // the compressed output stream
                    PgpLiteralData.Binary,
                    fileName, // "filename" to store
                    clearData.Length, // length of clear data
                    DateTime.UtcNow // current time
                );
                pOut.Write(clearData, 0, clearData.Length);
                // The literal stream must be closed before the compressor so that its packet is
                // complete when the compressor flushes.
                pOut.Close();

                // Closing the generator flushes the final compressed block. Calling ToArray before
                // this would lose the tail.
                cComData.Close();

                return outputStream.ToArray();
            });
        }

        /// <summary>
        /// Get public key encrypted data from bytes
        /// </summary>
        public static PgpPublicKeyEncryptedData GetPgpPublicKeyEncryptedData(byte[] encrypted, long? desiredKeyId = null)
        {
            encrypted.NotNull();

            return Helper.TryCatchWrap<CyvanixCryptoException, PgpPublicKeyEncryptedData>(() =>
            {
                // Wraps the bytes in a MemoryStream and delegates to the stream overload.
                return GetPgpPublicKeyEncryptedData(new MemoryStream(encrypted), desiredKeyId);
            });
        }

        /// <summary>
        /// Get public key encrypted data from armored text message
        /// </summary>
        public static PgpPublicKeyEncryptedData GetPgpPublicKeyEncryptedData(string armoredMessage, long? desiredKeyId = null)
        {
            armoredMessage.NotNull().NotWhitespace();

            return Helper.TryCatchWrap<CyvanixCryptoException, PgpPublicKeyEncryptedData>(() =>
            {
                // The armored text is encoded as UTF-8 bytes; the stream overload detects and
                // removes the armor.
                return GetPgpPublicKeyEncryptedData(Encoding.UTF8.GetBytes(armoredMessage), desiredKeyId);
            });
        }

        /// <summary>
        /// Get public key encrypted data from stream
        /// </summary>
        public static PgpPublicKeyEncryptedData GetPgpPublicKeyEncryptedData(Stream inputStream, long? desiredKeyId = null)
        {
            inputStream.NotNull();

            return Helper.TryCatchWrap<CyvanixCryptoException, PgpPublicKeyEncryptedData>(() =>
            {
                // GetDecoderStream removes armor when it is present and passes binary input
                // through unchanged.
                inputStream = PgpUtilities.GetDecoderStream(inputStream);

                var pgpFactory = new PgpObjectFactory(inputStream);
                // If the first object is not an encrypted-data list, the second object is cast
                // directly, and the cast throws if that is not a list either.
                var encryptedDataList = (pgpFactory.NextPgpObject() as PgpEncryptedDataList
                    ?? (PgpEncryptedDataList)pgpFactory.NextPgpObject());

                PgpPublicKeyEncryptedData k;

                if (!desiredKeyId.HasValue)
                {
                    // With no key id, the first entry is returned whichever recipient it targets.
                    // The cast throws if that entry is not public-key encrypted.
                    return (PgpPublicKeyEncryptedData)encryptedDataList[0];
                }

                // With a key id, only public-key entries with an equal KeyId match. For example,
                // desiredKeyId 0x1234 skips entries for other recipients, and the method returns
                // null if none match.
                foreach (var obj in encryptedDataList.GetEncryptedDataObjects())
                {
                    k = obj as PgpPublicKeyEncryptedData;
                    if (k != null && k.KeyId == desiredKeyId)
                        return k;
                }

                return null;
            });
        }

        /// <summary>
        /// Decrypt some data with key
        /// </summary>
        public static byte[] Decrypt(byte[] encrypted, PgpPrivateKey privateKey)
        {
            encrypted.NotNull();
            privateKey.NotNull();

            return Helper.TryCatchWrap<CyvanixCryptoException, byte[]>(() =>
            {
                // The entry is looked up by the private key's own id, which picks the right
                // session-key entry when a message has several recipients.
                var encData = GetPgpPublicKeyEncryptedData(encrypted, privateKey.KeyId);

                var dataStream = encData.GetDataStream(privateKey);
                var pgpFactory = new PgpObjectFactory(dataStream);
                // Expects exactly the layout Encrypt produces, compressed data around literal
                // data; the casts throw for any other layout.
                var cData = (PgpCompressedData)pgpFactory.NextPgpObject();

                pgpFactory = new PgpObjectFactory(cData.GetDataStream());
                var lData = (PgpLiteralData)pgpFactory.NextPgpObject();
                // The data must be read to the end before Verify, because the integrity check
                // covers the whole decrypted stream.
                var data = Streams.ReadAll(lData.GetInputStream());

                // Data is returned only after a protected message passes its check. A message
                // without integrity protection is still returned, and the lack of a check is only
                // logged.
                if (encData.IsIntegrityProtected())
                {
                    if (!encData.Verify())
                        throw new PgpException("message failed integrity check");
                    else
                        Logger.Log("message integrity check passed");
                }
                else
                    Logger.Log("no message integrity check");

                return data;
            });
        }

        /// <summary>
        /// Decrypt some data with PGP private key ring
        /// </summary>
        public static byte[] Decrypt(byte[] encrypted, PgpSecretKeyRingBundle secretKeyRingBundle, string password)
        {
            encrypted.NotNull();
            secretKeyRingBundle.NotNull();
            password.NotNull();

            return Helper.TryCatchWrap<CyvanixCryptoException, byte[]>(() =>
            {
                // No key id is given, so the first recipient entry decides which secret key is
                // looked up.
                var encData = GetPgpPublicKeyEncryptedData(encrypted);

                var k = secretKeyRingBundle.GetSecretKey(encData.KeyId);

                // LINQ's ToArray on a string gives the same char array as ToCharArray.
                var privateKey = k.ExtractPrivateKey(password.ToArray());

                // The message is parsed again from the start, this time looking up the entry by
                // the extracted key's id.
                return Decrypt(encrypted, privateKey);
            });
        }

        /// <summary>
        /// Encrypt a file with keys
        /// </summary>
        public static void EncryptFile(Stream outputStream, PgpPublicKey[] encKeys, string fileName, SymmetricKeyAlgorithmTag algorithm, bool armor, bool withIntegrityCheck)
        {
            outputStream.NotNull();
            encKeys.NotNull();
            fileName.NotNull().NotWhitespace();

            // Unlike Encrypt, the file is streamed rather than held in memory. The 64 KiB buffers
            // make the generators write partial-length packets, so the file size need not be known
            // in advance.
            Helper.TryCatchWrap<CyvanixCryptoException>(() =>
            {
                // Replacing the parameter routes every later write, and the final Close, through
                // the armor wrapper.
                if (armor)
                    outputStream = new ArmoredOutputStream(outputStream);

                var encryptedDataGenerator = new PgpEncryptedDataGenerator(algorithm, withIntegrityCheck, new SecureRandom());

                foreach (var encKey in encKeys)
                    encryptedDataGenerator.AddMethod(encKey);

                Stream encryptedOut = encryptedDataGenerator.Open(outputStream, new byte[1 << 16]);

                var comData = new PgpCompressedDataGenerator(CompressionAlgorithmTag.Zip);
                PgpUtilities.WriteFileToLiteralData(
                    comData.Open(encryptedOut), PgpLiteralData.Binary, new FileInfo(fileName), new byte[1 << 16]);
                // The streams close innermost first: compressed data, then the encrypted packet
                // with any integrity packet, then the armor footer. Any other order would cut off
                // the outer layers.
                comData.Close();

                encryptedOut.Close();

                if (armor)
                    outputStream.Close();
            });
        }

        /// <summary>
        /// Encrypt a file with key
        /// </summary>
        public static void EncryptFile(Stream outputStream, PgpPublicKey encKey, string fileName, SymmetricKeyAlgorithmTag algorithm, bool armor, bool withIntegrityCheck)
        {
            outputStream.NotNull();
            encKey.NotNull();
            fileName.NotNull().NotWhitespace();

            Helper.TryCatchWrap<CyvanixCryptoException>(() =>
            {
                // The guards here repeat those in the array overload this call delegates to.
                EncryptFile(outputStream, new[] { encKey }, fileName, algorithm, armor, withIntegrityCheck);
            });
        }

        /// <summary>
        /// Decrypt a file with key
        /// </summary>
        public static string DecryptFile(Stream inputStream, string decryptedFilePath, PgpPrivateKey privateKey)
        {
            inputStream.NotNull();
            privateKey.NotNull();

            return Helper.TryCatchWrap<CyvanixCryptoException, string>(() =>
            {
                // The stream is read from its current position. Decryption proceeds lazily as the
                // layers below are read.
                var encData = GetPgpPublicKeyEncryptedData(inputStream, privateKey.KeyId);

                var dataStream = encData.GetDataStream(privateKey);
                var pgpFactory = new PgpObjectFactory(dataStream);
                var pgpObject = pgpFactory.NextPgpObject();

                // Unlike Decrypt, compression is optional here: a literal packet placed directly
                // inside the encrypted data is also accepted.
                if (pgpObject is PgpCompressedData)
                {
                    var cData = (PgpCompressedData)pgpObject;
                    pgpFactory = new PgpObjectFactory(cData.GetDataStream());
                    pgpObject = pgpFactory.NextPgpObject();
                }

                var lData = (PgpLiteralData)pgpObject;
                var lDataStream = lData.GetInputStream();

                // A null decryptedFilePath falls back to the name stored in the message, reduced
                // to its last path segment. A relative result is created under the current
                // directory.
                var outputFilePath = decryptedFilePath ?? GetLiteralDataFileName(lData.FileName);

                // The output is fully written and closed before Verify, since the check needs the
                // data stream drained.
                using (Stream fOut = File.Create(outputFilePath))
                    Streams.PipeAll(lDataStream, fOut);

                if (encData.IsIntegrityProtected())
                {
                    if (!encData.Verify())
                    {
                        // A failed check deletes the file already written before throwing, so no
                        // unverified output is left at outputFilePath.
                        File.Delete(outputFilePath);
                        throw new PgpException("message failed integrity check");
                    }
                    else
                        Logger.Log("message integrity check passed");
                }
                else
                    Logger.Log("no message integrity check");

                return outputFilePath;
            });
        }

        /// <summary>
        /// Path.GetFileName drops directory parts, so a stored name like ../../x.txt becomes x.txt.
        /// A blank result, ".", or ".." becomes a new GUID string.
        /// </summary>
        private static string GetLiteralDataFileName(string literalFileName)
        {
            var name = string.IsNullOrWhiteSpace(literalFileName) ? null : Path.GetFileName(literalFileName);

            if (string.IsNullOrWhiteSpace(name) || name == "." || name == "..")
                return Guid.NewGuid().ToString();

            return name;
        }

        /// <summary>
        /// Decrypt a file with PGP private key ring
        /// </summary>
        public static string DecryptFile(Stream inputStream, string decryptedFilePath, PgpSecretKeyRingBundle secretKeyRingBundle, string password)
        {
            inputStream.NotNull();
            secretKeyRingBundle.NotNull();
            password.NotNull();

            return Helper.TryCatchWrap<CyvanixCryptoException, string>(() =>
            {
                // The stream is read once here to learn the recipient key id, then rewound and
                // read again by the single-key overload. Setting Position requires a seekable
                // stream whose ciphertext starts at offset 0.
                var encData = GetPgpPublicKeyEncryptedData(inputStream);

                var k = secretKeyRingBundle.GetSecretKey(encData.KeyId);

                var privateKey = k.ExtractPrivateKey(password.ToArray());

                inputStream.Position = 0;

                return DecryptFile(inputStream, decryptedFilePath, privateKey);
            });
        }
    }
}
