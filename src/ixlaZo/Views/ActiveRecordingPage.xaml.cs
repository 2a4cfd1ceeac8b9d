/*
 * Shows an active recording through a view model that receives this page's Navigation. Each time
 * the page appears, it refreshes the recording's last SpO2 and BPM values and then notifies the
 * view model.
 */
using System.ComponentModel;
using ixlaZo.ViewModels;
using Xamarin.Forms;

namespace ixlaZo.Views
{
    // Learn more about making custom code visible in the Xamarin.Forms previewer
    // by visiting https://aka.ms/xamarinforms-previewer
    [DesignTimeVisible(false)]

    public partial class ActiveRecordingPage : ContentPage
    {
        public static string id = "57";

        public ActiveRecordingPage()
        {
            InitializeComponent();
            BindingContext = new ActiveRecordingViewModel(Navigation);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (BindingContext is not null)
            {
                ActiveRecordingViewModel activeRecordingViewModel = BindingContext as ActiveRecordingViewModel;
                if (activeRecordingViewModel is not null)
                {
                    // This runs before OnScreenAppear, so the view model is notified only after
                    // the latest values are applied.
                    activeRecordingViewModel.Recording.UpdateSPO2AndBPMWithLastValue();
                    activeRecordingViewModel.OnScreenAppear();
                }
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so the page stays open.
            return true;
        }
    }
}
