namespace Cyvanix.Client.Win.Communication
{
	/// <summary>
	/// Error codes of the web API that the client tells apart.
	/// </summary>
	public enum BasicErrors
	{
		EmailAlreadyInUse = 2
	}
}
