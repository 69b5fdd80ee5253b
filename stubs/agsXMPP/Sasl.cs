// Stand-in for the agsXMPP library (own code written from the program's callers; a working XMPP client):
// what an OnSaslStart handler sets to choose the sign-in mechanism (used only by the refused Facebook sign-in).
namespace agsXMPP.Sasl
{
	public abstract class ExtendedData
	{
	}

	public class SaslEventArgs
	{
		public SaslEventArgs()
		{
			Auto = true;
		}

		/// <summary>
		/// True: the library picks the mechanism; false: Mechanism and ExtentedData are used.
		/// </summary>
		public bool Auto { get; set; }

		public string Mechanism { get; set; }

		public ExtendedData ExtentedData { get; set; }
	}
}

namespace agsXMPP.Sasl.Facebook
{
	public class FacebookExtendedData : ExtendedData
	{
		public string ApiKey { get; set; }

		public string AccessToken { get; set; }
	}
}

namespace agsXMPP.protocol.sasl
{
	public enum MechanismType
	{
		X_FACEBOOK_PLATFORM
	}

	public static class Mechanism
	{
		/// <summary>
		/// The SASL name: X_FACEBOOK_PLATFORM gives "X-FACEBOOK-PLATFORM".
		/// </summary>
		public static string GetMechanismName(MechanismType type)
		{
			return type.ToString().Replace('_', '-');
		}
	}
}
