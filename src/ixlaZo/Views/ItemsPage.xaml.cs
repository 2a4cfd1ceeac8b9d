using ixlaZo.Models;
using ixlaZo.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ixlaZo.Views
{
    /// <summary>
    /// History: the recordings with their start time, recorder and upload status.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ItemsPage : ContentPage
    {
        public static string id = "W;";

        readonly ItemsViewModel viewModel;
        bool loaded;

        public ItemsPage()
        {
            InitializeComponent();

            BindingContext = viewModel = new ItemsViewModel();
            itemTappedBehavior.Command = new Command<Item>(async item =>
                await Navigation.PushAsync(new ItemDetailPage(new ItemDetailViewModel(item))));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // An upload's status update may insert an item before the first load, so load once by flag.
            if (!loaded)
            {
                loaded = true;
                viewModel.LoadItemsCommand.Execute(null);
            }
        }
    }
}
