/*
 * Settings page code-behind that binds a view model built from the page's own navigation, and
 * stops the hardware back button from leaving the page.
 */
using System;
using Xamarin.Essentials;
using ixlaZo.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ixlaZo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsViewPage : ContentPage
    {
        public static string id = "|S";

        public SettingsViewPage()
        {
            InitializeComponent();

            // Set after InitializeComponent so the bindings declared in the XAML attach to this
            // view model.
            BindingContext = new SettingsViewModel(Navigation);

        }
              

        protected override void OnAppearing()
        {
            base.OnAppearing();

        }

        private void Handle_Tapped(object sender, EventArgs e)
        {

        }

        //Disable Back Android hardware button
        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the press as handled, so the page is not popped.
            return true;
        }


    }
}
