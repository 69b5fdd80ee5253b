/*
 * An enumeration with two values, Left and Right, for popup appearance.
 */
namespace Cyvanix.Client.Win.Controls
{
	public enum PopupItemAppearStyle
	{
		Left,
		Right
	}
}
