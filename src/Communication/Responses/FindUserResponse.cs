/*
 * A reply contract with no members of its own, whose payload is typed as plain object.
 */
using System.Runtime.Serialization;

namespace Cyvanix.Client.Win.Communication.Responses
{	
	[DataContract]
	public class FindUserResponse : GenericResponse<object>
	{
		
	}
}
