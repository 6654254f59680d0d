/*
 * Callback type asking the view to redraw, carrying only the sender.
 */
namespace ViewerGUI.Controller
{
    public delegate void UIRefreshHandler(object sender);
}
