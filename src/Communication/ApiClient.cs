using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using Cyvanix.Client.Win.Communication.Responses;

namespace Cyvanix.Client.Win.Communication
{
    /// <summary>
    /// Calls the web API at Settings.Application.ApiBaseAddress + action. JSON actions post their
    /// fields form-encoded and read {"actionResponse": {...}}; any failure gives a local error
    /// response instead of an exception.
    /// </summary>
    public sealed class ApiClient
    {
        private static readonly ApiClient _instance = new ApiClient();

        private readonly AuthData _auth = new AuthData();

        private ApiClient()
        {
        }

        public static ApiClient Instance
        {
            get { return _instance; }
        }

        public AuthData Auth
        {
            get { return _auth; }
        }

        public GenericResponse<object>.ActionResponse FindUser(string email, string password)
        {
            return Call(new FindUserResponse(), "findUser", "email", email, "password", password);
        }

        public GenericResponse<object>.ActionResponse SignUp(string firstName, string lastName, string email, string password)
        {
            return Call(new GenericResponse<object>(), "signUp",
                        "firstName", firstName, "lastName", lastName, "email", email, "password", password);
        }

        public GenericResponse<string>.ActionResponse LoadCyvanixId()
        {
            return Call(new LoadCyvanixIdResponse(), "loadCyvanixId");
        }

        public GenericResponse<GetClientNameByCyvanixIdResponse.Data>.ActionResponse GetClientNameByCyvanixId(string cyvanixId)
        {
            return Call(new GetClientNameByCyvanixIdResponse(), "getClientNameByCyvanixId", "cyvanixId", cyvanixId);
        }

        public GenericResponse<FindClientByFacebookIdResponse.Data>.ActionResponse FindClientByFacebookId(string facebookId)
        {
            return Call(new FindClientByFacebookIdResponse(), "findClientByFacebookId", "facebookId", facebookId);
        }

        public GenericResponse<string>.ActionResponse LoadFbAccount()
        {
            return Call(new GenericResponse<string>(), "loadFbAccount");
        }

        public GenericResponse<object>.ActionResponse SaveFbAccount(string facebookId)
        {
            return Call(new GenericResponse<object>(), "saveFbAccount", "facebookId", facebookId);
        }

        public GenericResponse<object>.ActionResponse IsExistCyvanixId(string cyvanixId)
        {
            return Call(new IsExistCyvanixIdResponse(), "isExistCyvanixId", "cyvanixId", cyvanixId);
        }

        public GenericResponse<List<VpnListResponse.DataItem>>.ActionResponse VpnList()
        {
            return Call(new VpnListResponse(), "vpnList");
        }

        public GenericResponse<DefineIpResponse.Data>.ActionResponse DefineIp()
        {
            return Call(new DefineIpResponse(), "defineIp");
        }

        public GenericResponse<LoadClientDetailsResponse.Data>.ActionResponse LoadClientDetails()
        {
            return Call(new LoadClientDetailsResponse(), "loadClientDetails");
        }

        public GenericResponse<List<LoadProductsResponse.DataItem>>.ActionResponse LoadProducts()
        {
            return Call(new LoadProductsResponse(), "loadProducts");
        }

        public GenericResponse<object>.ActionResponse UpdatePassword(string newPassword)
        {
            return Call(new UpdatePasswordResponse(), "updatePassword", "newPassword", newPassword);
        }

        /// <summary>
        /// Stores the armored public key under the caller's ID.
        /// </summary>
        public GenericResponse<object>.ActionResponse SksSave(string keyText)
        {
            return Call(new GenericResponse<object>(), "sksSave", "keyText", keyText);
        }

        /// <summary>
        /// The armored public key of the given ID, or of the caller's own when none is given. An
        /// empty array means no key is stored; null means the call failed.
        /// </summary>
        public byte[] SksGet(string cyvanixId = null)
        {
            return Raw("GET", "sksGet", null, "cyvanixId", cyvanixId ?? Auth.CyvanixId);
        }

        /// <summary>
        /// A zip holding the OpenVPN configuration; a null serverId asks for a random server.
        /// Null when the call fails.
        /// </summary>
        public byte[] LoadKeys(string serverId)
        {
            return Raw("POST", "loadKeys", null, "serverId", serverId);
        }

        /// <summary>
        /// Posts the file's bytes and returns the download URL, which ends with the file's name,
        /// or null on failure.
        /// </summary>
        public string UploadFile(string fileName)
        {
            var response = Call(new GenericResponse<string>(), "uploadFile", File.ReadAllBytes(fileName),
                                "fileName", Path.GetFileName(fileName));
            return response.Succeed ? response.data : null;
        }

        public void DownloadFile(string url, string fileName)
        {
            Helper.TryCatchLog(() =>
            {
                using (var client = new WebClient())
                    client.DownloadFile(url, fileName);
            });
        }

        private GenericResponse<TData>.ActionResponse Call<TData>(GenericResponse<TData> response, string action, params string[] fields)
        {
            return Call(response, action, null, fields);
        }

        /// <summary>
        /// A JSON action. Any failure (network, HTTP status, parse, missing actionResponse) is
        /// logged and turned into the response's own error.
        /// </summary>
        private GenericResponse<TData>.ActionResponse Call<TData>(GenericResponse<TData> response, string action, byte[] body, params string[] fields)
        {
            try
            {
                byte[] reply = Send("POST", action, body, fields);
                using (var stream = new MemoryStream(reply))
                {
                    var read = (GenericResponse<TData>)new DataContractJsonSerializer(response.GetType()).ReadObject(stream);
                    if (read == null || read.actionResponse == null)
                        throw new InvalidDataException("The reply to " + action + " holds no actionResponse.");
                    return read.actionResponse;
                }
            }
            catch (Exception e)
            {
                Logger.Log(e);
                response.InitError(e);
                return response.actionResponse;
            }
        }

        /// <summary>
        /// A raw action: the reply body, or null (logged) when the call fails.
        /// </summary>
        private byte[] Raw(string method, string action, byte[] body, params string[] fields)
        {
            byte[] res = null;
            Helper.TryCatchLog(() => res = Send(method, action, body, fields));
            return res;
        }

        /// <summary>
        /// Fields are name/value pairs (null values omitted), plus clientId and sessionKey when
        /// Auth is initialized. A POST without a body sends them form-encoded; otherwise they go
        /// in the query string.
        /// </summary>
        private byte[] Send(string method, string action, byte[] body, string[] fields)
        {
            var values = new NameValueCollection();
            for (int i = 0; i + 1 < fields.Length; i += 2)
            {
                if (fields[i + 1] != null)
                    values.Add(fields[i], fields[i + 1]);
            }
            if (Auth.Initialized)
            {
                values.Add("clientId", Auth.ClientId);
                values.Add("sessionKey", Auth.SessionKey);
            }

            string address = Settings.Application.ApiBaseAddress + action;
            using (var client = new WebClient())
            {
                if (method == "POST" && body == null)
                    return client.UploadValues(address, values);

                address += "?" + string.Join("&", values.AllKeys.Select(k => k + "=" + Uri.EscapeDataString(values[k])));
                if (body == null)
                    return client.DownloadData(address);

                client.Headers[HttpRequestHeader.ContentType] = "application/octet-stream";
                return client.UploadData(address, method, body);
            }
        }
    }
}
