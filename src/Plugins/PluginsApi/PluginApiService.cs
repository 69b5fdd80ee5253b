/*
 * Answers local plugin calls about the signed-in session held by the ApiClient singleton, and
 * hands out keys from the current key store. Each method starts with a negative default (false, an
 * empty array or null), does its work inside Helper.TryCatchLog, and returns whatever the lambda
 * last assigned. When the lambda does not assign, that default is what the caller gets.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Windows;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Crypto;
using Cyvanix.Client.Win.Plugins.PluginsApi.Model;

namespace Cyvanix.Client.Win.Plugins.PluginsApi
{
    public class PluginApiService : IPluginApiService
    {
        public bool IsLogged(IsLoggedRequest data)
        {
            var res = false;

            Helper.TryCatchLog(() => {

                if (data == null || data.CyvanixId == null)
                    res = false;
                else
                    res = String.Equals(ApiClient.Instance.Auth.CyvanixId, data.CyvanixId, StringComparison.InvariantCultureIgnoreCase);

            });

            return res;
        }

        public bool CheckCredentials(CheckCredentialsRequest data)
        {
            var res = false;

            Helper.TryCatchLog(() => {

                // The identifier is compared ignoring case, but the password is compared
                // ordinally. For example, "ABC" with "pw" matches a stored "abc" with "pw", but
                // "abc" with "PW" does not.
                if (data == null || data.CyvanixId == null || data.Password == null)
                    res = false;
                else
                    res = String.Equals(data.CyvanixId, ApiClient.Instance.Auth.CyvanixId, StringComparison.InvariantCultureIgnoreCase) && String.Equals(data.Password, ApiClient.Instance.Auth.Password);

            });

            return res;
        }

        public string[] GetPublicKeys()
        {
            // An empty array rather than null, so the result stays a usable empty list if the
            // lambda never assigns it.
            var res = new string[0];

            Helper.TryCatchLog(() => {
                res = CyvanixKeyStore.Current.GetPublicKeys();
            });

            return res;
        }

        public string GetSecretKey(GetSecretKeyRequest data)
        {
            string res = null;

            Helper.TryCatchLog(() => {
                // A null request, a null password or any password differing from the session's
                // yields null, which is the same value as the default.
                if (data == null || data.Password == null || !String.Equals(data.Password,ApiClient.Instance.Auth.Password))
                    res = null;
                else
                    res = CyvanixKeyStore.Current.GetSecretKey();
            });

            return res;
        }
    }
}
