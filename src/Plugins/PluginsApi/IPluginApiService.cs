/*
 * A WCF web contract for plugins. Three operations take a bare JSON object by POST and return
 * JSON, and GetPublicKeys answers a GET with a JSON string array. The bare body style means the
 * request object is the whole body and is not wrapped in its parameter name.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using Cyvanix.Client.Win.Plugins.PluginsApi.Model;

namespace Cyvanix.Client.Win.Plugins.PluginsApi
{
	[ServiceContract]
	public interface IPluginApiService
	{
		[OperationContract]
		[WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
		bool IsLogged(IsLoggedRequest data);

		[OperationContract]
		[WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
		bool CheckCredentials(CheckCredentialsRequest data);

		[OperationContract]
		[WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
		string[] GetPublicKeys();

		[OperationContract]
		[WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
		string GetSecretKey(GetSecretKeyRequest data);
	}
}
