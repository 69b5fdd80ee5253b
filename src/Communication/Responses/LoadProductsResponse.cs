/*
 * Models the reply that lists a client's products. The payload type handed to GenericResponse is a
 * list of DataItem entries, one per product or service. DataItem holds flat billing, hosting and
 * usage fields, plus two wrapper contracts for option and custom field lists. Only members marked
 * DataMember take part in serialization, and each one is read under its property name exactly as
 * written.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyvanix.Client.Win.Communication.Responses
{	
	[DataContract]
	public class LoadProductsResponse : GenericResponse<List<LoadProductsResponse.DataItem>>
	{
		/// <summary>
		/// Wraps the list in its own object, so on the wire configOptions is an object that holds a
		/// configOptions array, not a bare array.
		/// </summary>
		[DataContract]
		public class ConfigOptions
		{
			/// <summary>
			/// Elements are typed object, so callers must check each element's runtime type before
			/// using it.
			/// </summary>
			[DataMember]
			public List<object> configOptions { get; set; }
		}

		/// <summary>
		/// Uses the same wrapping pattern as ConfigOptions, with the list nested under a
		/// customFields member.
		/// </summary>
		[DataContract]
		public class CustomFields
		{
			[DataMember]
			public List<object> customFields { get; set; }
		}

		[DataContract]
		public class DataItem
		{
			/// <summary>
			/// Most members, including limits, usage, dates and flags, stay strings and are not
			/// parsed or validated by this class.
			/// </summary>
			[DataMember]
			public string assignedIps { get; set; }
			[DataMember]
			public string billingCycle { get; set; }
			[DataMember]
			public string bwLimit { get; set; }
			[DataMember]
			public string bwUsage { get; set; }
			[DataMember]
			public ConfigOptions configOptions { get; set; }
			[DataMember]
			public CustomFields customFields { get; set; }
			[DataMember]
			public string dedicatedIp { get; set; }
			[DataMember]
			public string diskLimit { get; set; }
			[DataMember]
			public string diskUsage { get; set; }
			[DataMember]
			public string domain { get; set; }
			/// <summary>
			/// firstPaymentAmount and recurringAmount are the only double members, so their wire
			/// values must be numbers.
			/// </summary>
			[DataMember]
			public double firstPaymentAmount { get; set; }
			[DataMember]
			public string groupName { get; set; }
			/// <summary>
			/// The integer members id, orderId, pid, promoId and serviceId keep 0 when absent,
			/// because none is marked IsRequired.
			/// </summary>
			[DataMember]
			public int id { get; set; }
			[DataMember]
			public string lastUpdate { get; set; }
			[DataMember]
			public string name { get; set; }
			[DataMember]
			public string nextDueDate { get; set; }
			[DataMember]
			public string notes { get; set; }
			[DataMember]
			public string ns1 { get; set; }
			[DataMember]
			public string ns2 { get; set; }
			[DataMember]
			public int orderId { get; set; }
			[DataMember]
			public string overIdeAutoSuspend { get; set; }
			[DataMember]
			public string overIdeSuspendUntil { get; set; }
			[DataMember]
			public string password { get; set; }
			[DataMember]
			public string paymentMethod { get; set; }
			[DataMember]
			public string paymentMethodName { get; set; }
			[DataMember]
			public int pid { get; set; }
			[DataMember]
			public int promoId { get; set; }
			[DataMember]
			public double recurringAmount { get; set; }
			[DataMember]
			public string regDate { get; set; }
			[DataMember]
			public string serverName { get; set; }
			[DataMember]
			public int serviceId { get; set; }
			[DataMember]
			public string status { get; set; }
			[DataMember]
			public string subscriptionId { get; set; }
			[DataMember]
			public string username { get; set; }
		}		
	}
}
