// Stand-in for XF.Material's alert dialog look (XF.Material.Forms.UI.Dialogs.Configurations): kept
// as given; the phone stand-in shows text only.
using Xamarin.Forms;

namespace XF.Material.Forms.UI.Dialogs.Configurations
{
    public class MaterialAlertDialogConfiguration
    {
        public Color MessageTextColor { get; set; }

        public Color TintColor { get; set; }

        public float CornerRadius { get; set; }

        public bool ButtonAllCaps { get; set; }

        public string MessageFontFamily { get; set; }

        public string TitleFontFamily { get; set; }

        public string ButtonFontFamily { get; set; }
    }
}
