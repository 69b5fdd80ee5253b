/*
 * Reply envelope whose data payload holds firstName and lastName, with actionResponse and
 * InitError inherited from GenericResponse.
 */
using System;
using System.Runtime.Serialization;

namespace Cyvanix.Client.Win.Communication.Responses
{
    [Serializable]
    public class GetClientNameByCyvanixIdResponse : GenericResponse<GetClientNameByCyvanixIdResponse.Data>
    {
        [DataContract]
        public class Data
        {
            [DataMember]
            public string firstName { get; set; }
            [DataMember]
            public string lastName { get; set; }
        }
    }
}
