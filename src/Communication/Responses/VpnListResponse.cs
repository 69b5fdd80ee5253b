/*
 * Reply envelope whose data payload is a list of server entries, each with country, hostname, an
 * integer identifier, serverIp and srvId.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyvanix.Client.Win.Communication.Responses
{
    [DataContract]
    public class VpnListResponse:GenericResponse<List<VpnListResponse.DataItem>>
    {
        [DataContract]
        public class DataItem
        {
            [DataMember]
            public string country { get; set; }

            [DataMember]
            public string hostname { get; set; }

            [DataMember]
            public int identifier { get; set; }

            [DataMember]
            public string serverIp { get; set; }

            [DataMember]
            public string srvId { get; set; }
        }
    }
}
