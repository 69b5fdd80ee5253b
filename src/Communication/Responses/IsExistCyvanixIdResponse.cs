/*
 * Reply envelope with an untyped object payload, so its typed content is only errorCode and
 * message.
 */
using System.Runtime.Serialization;
namespace Cyvanix.Client.Win.Communication.Responses
{
    [DataContract]
    public class IsExistCyvanixIdResponse : GenericResponse<object>
    {
    }
}
