/*
 * Models the reply to an IP lookup. Its nested Data contract is passed to GenericResponse as the
 * payload type, and every field in it, including the status code, is a string.
 */
using System.Runtime.Serialization;

namespace Cyvanix.Client.Win.Communication.Responses
{
	[DataContract]
	public class DefineIpResponse : GenericResponse<DefineIpResponse.Data>
	{
		[DataContract]
		public class Data
		{
			[DataMember]
			public string statusCode { get; set; }
			[DataMember]
			public string statusMessage { get; set; }
			[DataMember]
			public string ipAddress { get; set; }
			[DataMember]
			public string countryCode { get; set; }
			[DataMember]
			public string countryName { get; set; }
		}
	}
}
