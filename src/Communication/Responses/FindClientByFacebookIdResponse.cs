/*
 * Data contract for a client lookup reply whose data payload carries clientId, email and cyvanixId
 * inside the shared actionResponse envelope.
 */
using System.Runtime.Serialization;


namespace Cyvanix.Client.Win.Communication.Responses
{
    [DataContract]
    public class FindClientByFacebookIdResponse : GenericResponse<FindClientByFacebookIdResponse.Data>
    {
        [DataContract]
        public class Data
        {
            /// <summary>
            /// No Name is given, so the serialized member names match these lowercase property
            /// names exactly.
            /// </summary>
            [DataMember]
            public string clientId { get; set; }

            [DataMember]
            public string email { get; set; }

            [DataMember]
            public string cyvanixId { get; set; }
        }
    }
}
