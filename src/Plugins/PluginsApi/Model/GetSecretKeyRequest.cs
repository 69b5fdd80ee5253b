/*
 * Data contract that carries a password to request a secret key.
 */
using System.Runtime.Serialization;

namespace Cyvanix.Client.Win.Plugins.PluginsApi.Model {
    [DataContract]
    public class GetSecretKeyRequest {
        [DataMember]
        public string Password { get; set; }
    }
}
