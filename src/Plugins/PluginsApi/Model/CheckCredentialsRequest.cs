/*
 * Holds an id and password pair for a credentials check, with both properties marked for data
 * contract serialization.
 */
using System.Runtime.Serialization;

namespace Cyvanix.Client.Win.Plugins.PluginsApi.Model
{
   [DataContract]
    public class CheckCredentialsRequest
    {
        [DataMember]
        public string CyvanixId { get; set; }

        [DataMember]
        public string Password { get; set; }
    }
}
