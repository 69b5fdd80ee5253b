/*
 * Data contract for one email attachment: a name and its content string.
 */
using System.Runtime.Serialization;

namespace Cyvanix.Client.Win.Plugins.PluginsApi.Model {
    [DataContract]
    public class EmailAttachment {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Content { get; set; }
    }
}
