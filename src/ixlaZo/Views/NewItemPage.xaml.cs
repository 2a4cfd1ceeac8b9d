using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ixlaZo.Views
{
    /// <summary>
    /// An empty page; only its id is used (ServerSettings).
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewItemPage : ContentPage
    {
        public static string id = "r2";

        public NewItemPage()
        {
            InitializeComponent();
        }
    }
}
