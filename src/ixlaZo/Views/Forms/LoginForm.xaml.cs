/*
 * A Xamarin.Forms login page that makes its own LoginPageViewModel the binding context and passes
 * calls through to it. It refreshes sign-in status whenever the page appears, focuses a date
 * picker from a button, and forwards a patient id and region code for country selection,
 * discarding any exception.
 */
#pragma warning disable CA1416
using System;
using ixlaZo.Controls;
using ixlaZo.Models;
using ixlaZo.ViewModels.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ixlaZo.Views.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginForm : ContentPage
    {
        public LoginForm()
        {
            InitializeComponent();
            // Set right after InitializeComponent, so later casts find this view model unless
            // BindingContext is replaced.
            BindingContext = new LoginPageViewModel();

        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (BindingContext is not null)
            {
                var model = BindingContext as LoginPageViewModel;
                // Runs on every appearance, so returning to the page refreshes sign-in status.
                model?.UpdateSignInStatus();
            }
        }

        private void PickerButton_Clicked(object sender, EventArgs e)
        {
            // The button focuses the date picker.
            startDatePicker.Focus();
        }

        public void SetSelectedCountryBasedOnRegioncode(string patientId, string regionCode)
        {
            try
            {
                if (BindingContext is not null)
                {
                    var model = BindingContext as LoginPageViewModel;
                    // If BindingContext holds another type, the cast yields null and nothing
                    // happens; exceptions from the view model are caught and dropped.
                    model?.SetSelectedCountryBasedOnRegioncode(patientId, regionCode);
                }
            }
            catch (Exception)
            {
            }
        }

    }
}
