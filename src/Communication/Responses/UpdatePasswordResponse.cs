/*
 * A reply contract with no members of its own; its payload is left typed as object.
 */
using System.Runtime.Serialization;

namespace Cyvanix.Client.Win.Communication.Responses
{	
	[DataContract]
	public class UpdatePasswordResponse : GenericResponse<object>
	{
        
	}
}
