// Stand-in for the Facebook C# SDK (a sign-in service that is not rebuilt here): it keeps the
// access token and refuses every Graph API call, which the program's callers log.
using System;

namespace Facebook
{
	public class FacebookClient
	{
		public FacebookClient(string accessToken)
		{
			AccessToken = accessToken;
		}

		public string AccessToken { get; set; }

		public object Get(string path)
		{
			return Get(path, null);
		}

		public object Get(string path, object parameters)
		{
			throw new InvalidOperationException("The Facebook Graph API (" + path + ") is not reachable from this build.");
		}
	}
}
