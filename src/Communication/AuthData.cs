/*
 * Carries client identity, login and session strings as plain settable properties.
 */
using System.Xml.Serialization;

namespace Cyvanix.Client.Win.Communication
{
    public class AuthData
    {
        public string ClientId { get; set; }
        public string SessionKey { get; set; }
        public string Email { get; set; }
        public string CyvanixId { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// True only when ClientId and SessionKey both hold non-whitespace text; Email, CyvanixId
        /// and Password are not checked.
        /// </summary>
        public bool Initialized
        {
            get { return !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(SessionKey); }
        }
    }
}
