/*
 * Generic envelope for service replies. The reply body sits under actionResponse, and its data
 * member holds the per-call payload type TData. InitError replaces the body with an error built
 * from an exception.
 */
using System;
using System.Runtime.Serialization;

namespace Cyvanix.Client.Win.Communication.Responses
{    
    [DataContract]
    public class GenericResponse<TData>:IInitError
    {
        [DataContract]
        public class ActionResponse
        {
            [DataMember]
            public string clientId { get; set; }

            [DataMember]
            public int errorCode { get; set; }

            [DataMember]
            public TData data { get; set; }

            [DataMember]
            public string message { get; set; }

            [DataMember]
            public string sessionKey { get; set; }

            public bool Succeed
            {
                // Any nonzero errorCode counts as failure, including the 42666 that InitError
                // sets.
                get { return errorCode == 0; }
            }

        }

        [DataMember]
        public ActionResponse actionResponse { get; set; }

        public void InitError(Exception e)
        {
            // Replaces any existing actionResponse, so clientId, sessionKey and data are dropped.
            // A null exception yields the message "Unknown error".
            actionResponse = new ActionResponse()
                                 {
                                     errorCode = 42666,
                                     message = e != null ? e.Message : "Unknown error"
                                 };
        }
    }
}
