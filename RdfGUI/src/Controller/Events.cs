/*
 * Delegate types for initialisation and UI-refresh event notifications.
 */
namespace RdfGUI.Controller {
	public delegate void InitialisedEventHandler(object sender);

	public delegate void UIRefreshHandler(object sender);
}
