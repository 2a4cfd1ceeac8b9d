using ixlaZo.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ixlaZo.Views
{
    /// <summary>
    /// One recording of the History list.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ItemDetailPage : ContentPage
    {
        public static string id = "k9";

        public ItemDetailPage(ItemDetailViewModel viewModel)
        {
            InitializeComponent();

            BindingContext = viewModel;
        }
    }
}
