/*
 * Binds the page and its picker to one shared view model. On the first appearance it waits a
 * second, gives the view model an empty device list, and then starts device selection. Later
 * appearances skip this. AbortSelection passes the page to the view model's inactive handler.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Timers;
using ixlaZo.ViewModels;
using ixlaZo.Controls;
using Lottie.Forms;
using Shiny;

namespace ixlaZo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceSelectionPage : ContentPage
    {
        private bool isFirstLoad = true;
        private DeviceSelectionViewModel vm = new DeviceSelectionViewModel();

        public DeviceSelectionPage()
        {
            InitializeComponent();

            BindingContext = vm;
            picker.BindingContext = BindingContext;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            if (isFirstLoad)
            {
                await Initialize();

                // If vm is null, the await gets a completed task instead of a null reference.
                await (vm?.ExecuteDeviceSelection(true) ?? Task.CompletedTask);
            }

            // The flag is cleared only after both awaits finish, so a second appearance before
            // then still sees true.
            isFirstLoad = false;
        }

        private async Task Initialize()
        {
            await Task.Delay(1000);

            vm.DeviceItems = new ObservableCollection<string>();
        }

        public void AbortSelection()
        {
            vm?.VModelInactive(this, EventArgs.Empty);
        }
    }
}
