/*
 * Reply envelope whose data payload is a single string held in actionResponse.data.
 */
using System.Runtime.Serialization;


namespace Cyvanix.Client.Win.Communication.Responses
{
    [DataContract]
    public class GetEmailByCyvanixIdResponse : GenericResponse<string>
    {
    }
}
