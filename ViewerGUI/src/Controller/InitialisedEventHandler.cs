/*
 * Callback type raised once a controller finishes initialising, carrying only the sender.
 */
namespace ViewerGUI.Controller
{
    public delegate void InitialisedEventHandler(object sender);
}
