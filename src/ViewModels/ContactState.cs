/*
 * Names the three states a contact can have; Online is the default value.
 */
namespace Cyvanix.Client.Win.ViewModels
{
	public enum ContactState
	{
		Online,
		Dnd,
		Offline
	}
}
