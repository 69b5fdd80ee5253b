/*
 * A reply contract that adds no members and whose payload is a single string.
 */
using System.Runtime.Serialization;

namespace Cyvanix.Client.Win.Communication.Responses
{	
	[DataContract]
	public class LoadCyvanixIdResponse : GenericResponse<string>
	{

	}
}
