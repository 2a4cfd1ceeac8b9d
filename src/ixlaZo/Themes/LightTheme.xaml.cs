using Xamarin.Forms;

namespace ixlaZo.Themes
{
    /// <summary>
    /// The colours of the light theme, merged into the application's resources.
    /// </summary>
    public partial class LightTheme : ResourceDictionary
    {
        public LightTheme()
        {
            InitializeComponent();
        }
    }
}
