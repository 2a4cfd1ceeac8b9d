// Stand-in for Rg.Plugins.Popup's popup page (Rg.Plugins.Popup.Pages): a content page shown above
// the app's pages while it is on PopupNavigation's stack.
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
    }
}
