/*
 * Describes the shape of a client-details reply for data-contract serialization: the nested Data
 * class carries each field, and the outer class passes it as the type argument to GenericResponse.
 * Every property is marked DataMember with no Name, so the wire keys must match the property names
 * exactly, including case.
 */
using System.Runtime.Serialization;

namespace Cyvanix.Client.Win.Communication.Responses
{
    /// <summary>
    /// With DataContract, only members marked DataMember take part in serialization, so any new
    /// property needs the attribute too.
    /// </summary>
    [DataContract]
    public class LoadClientDetailsResponse : GenericResponse<LoadClientDetailsResponse.Data>
    {
        [DataContract]
        public class Data
        {
            [DataMember]
            public string address1 { get; set; }
            [DataMember]
            public string address2 { get; set; }
            [DataMember]
            public int billingCid { get; set; }
            [DataMember]
            public string ccLastFour { get; set; }
            [DataMember]
            public string ccType { get; set; }
            [DataMember]
            public string city { get; set; }
            [DataMember]
            public string company { get; set; }
            [DataMember]
            public string country { get; set; }
            [DataMember]
            public string countryCode { get; set; }
            [DataMember]
            public string countryName { get; set; }
            /// <summary>
            /// Held as a double, so fractional amounts are stored as binary floating-point values
            /// rather than exact decimals.
            /// </summary>
            [DataMember]
            public double credit { get; set; }
            [DataMember]
            public int currency { get; set; }
            [DataMember]
            public string currencyCode { get; set; }
            /// <summary>
            /// Kept as raw text; no date parsing happens in this class, and the same holds for
            /// lastLogin.
            /// </summary>
            [DataMember]
            public string dateCreated { get; set; }
            [DataMember]
            public string defaultGateWay { get; set; }
            [DataMember]
            public string disableAutoCc { get; set; }
            [DataMember]
            public string email { get; set; }
            [DataMember]
            public string firstName { get; set; }
            [DataMember]
            public int groupId { get; set; }
            [DataMember]
            public int id { get; set; }
            [DataMember]
            public string language { get; set; }
            [DataMember]
            public string lastLogin { get; set; }
            [DataMember]
            public string lastName { get; set; }
            [DataMember]
            public string lateFeeOverIde { get; set; }
            [DataMember]
            public string message { get; set; }
            [DataMember]
            public string notes { get; set; }
            [DataMember]
            public string overIdeDueNotices { get; set; }
            /// <summary>
            /// Deserialized like every other member, so whatever the reply sends here is kept in
            /// memory with the rest of the object.
            /// </summary>
            [DataMember]
            public string password { get; set; }
            [DataMember]
            public int phoneCc { get; set; }
            [DataMember]
            public string phoneNumber { get; set; }
            [DataMember]
            public string postcode { get; set; }
            [DataMember]
            public string result { get; set; }
            [DataMember]
            public string securityQans { get; set; }
            [DataMember]
            public int securityQid { get; set; }
            [DataMember]
            public string separateInvoices { get; set; }
            [DataMember]
            public string state { get; set; }
            [DataMember]
            public string status { get; set; }
            [DataMember]
            public string taxExempt { get; set; }
            [DataMember]
            public string userId { get; set; }
        }
    }
}
