/*
 * Data contracts exchanged as serialized messages. There is a request carrying a single
 * identifier, and request and response pairs for decrypting and encrypting message text together
 * with attachments. Every member is marked DataMember on a property backed by a private field, so
 * the serializer reads and writes these objects only through the properties. Each response
 * reports, through two boolean flags, whether encryption and signing took place.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyvanix.Client.Win.Plugins.PluginsApi.Model
{
    /// <summary>
    /// Input for IsLogged, which compares this identifier case-insensitively with the current
    /// session's identifier. A null identifier makes that check return false.
    /// </summary>
    [DataContract]
    public class IsLoggedRequest
    {
        private string _cyvanixId;

        [DataMember]
        public string CyvanixId
        {
            get { return _cyvanixId; }
            set { _cyvanixId = value; }
        }
    }

    /// <summary>
    /// Input for decryption: the sender, the still-encrypted body text and the attachments. None of
    /// these members is validated or defaulted here, so any of them can arrive null.
    /// </summary>
    [DataContract]
    public class DecryptRequest
    {
        private string _from;
        private string _message;
        private List<EmailAttachment> _attachments;

        [DataMember]
        public string From
        {
            get { return _from; }
            set { _from = value; }
        }

        /// <summary>
        /// The wire name comes from the property, not the field. Renaming EncryptedMessageContent
        /// therefore changes the message format that callers must send, even though the field is
        /// just _message.
        /// </summary>
        [DataMember]
        public string EncryptedMessageContent
        {
            get { return _message; }
            set { _message = value; }
        }

        [DataMember]
        public List<EmailAttachment> Attachments
        {
            get { return _attachments; }
            set { _attachments = value; }
        }
    }

    /// <summary>
    /// Result of decryption. The body travels under MessageContent, and the two flags keep their
    /// default of false unless something sets them.
    /// </summary>
    [DataContract]
    public class DecryptResponse
    {
        private string _from;
        private string _message;
        private List<EmailAttachment> _attachments;
        private bool _wasEncrypted;
        private bool _wasSigned;

        [DataMember]
        public string From
        {
            get { return _from; }
            set { _from = value; }
        }

        [DataMember]
        public string MessageContent
        {
            get { return _message; }
            set { _message = value; }
        }

        [DataMember]
        public List<EmailAttachment> Attachments
        {
            get { return _attachments; }
            set { _attachments = value; }
        }

        [DataMember]
        public bool WasEncrypted
        {
            get { return _wasEncrypted; }
            set { _wasEncrypted = value; }
        }

        [DataMember]
        public bool WasSigned
        {
            get { return _wasSigned; }
            set { _wasSigned = value; }
        }
    }

    /// <summary>
    /// Input for encryption. To holds one recipient per string, and Encrypt and Sign are
    /// independent flags, both false unless the caller sets them.
    /// </summary>
    [DataContract]
    public class EncryptRequest
    {
        private List<string> _to;
        private string _message;
        private List<EmailAttachment> _attachments;
        private bool _encrypt;
        private bool _sign;

        [DataMember]
        public List<string> To
        {
            get { return _to; }
            set { _to = value; }
        }

        [DataMember]
        public string MessageContent
        {
            get { return _message; }
            set { _message = value; }
        }

        [DataMember]
        public List<EmailAttachment> Attachments
        {
            get { return _attachments; }
            set { _attachments = value; }
        }

        [DataMember]
        public bool Encrypt
        {
            get { return _encrypt; }
            set { _encrypt = value; }
        }

        [DataMember]
        public bool Sign
        {
            get { return _sign; }
            set { _sign = value; }
        }
    }

    /// <summary>
    /// Mirrors EncryptRequest on the way back. Its body, though, is named EncryptedMessageContent,
    /// the same wire name DecryptRequest uses for its input.
    /// </summary>
    [DataContract]
    public class EncryptResponse
    {
        private List<string> _to;
        private string _message;
        private List<EmailAttachment> _attachments;
        private bool _wasEncrypted;
        private bool _wasSigned;

        [DataMember]
        public List<string> To
        {
            get { return _to; }
            set { _to = value; }
        }

        [DataMember]
        public string EncryptedMessageContent
        {
            get { return _message; }
            set { _message = value; }
        }

        [DataMember]
        public List<EmailAttachment> Attachments
        {
            get { return _attachments; }
            set { _attachments = value; }
        }

        [DataMember]
        public bool WasEncrypted
        {
            get { return _wasEncrypted; }
            set { _wasEncrypted = value; }
        }

        [DataMember]
        public bool WasSigned
        {
            get { return _wasSigned; }
            set { _wasSigned = value; }
        }
    }
}
