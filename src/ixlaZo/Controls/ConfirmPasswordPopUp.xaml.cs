/*
 * Shows a popup that asks for a password and reports through a one-shot callback whether the user
 * confirmed it. In confirm mode both entries must be filled and equal. When research mode is on,
 * the entry must match the password in secure storage, and a match clears that stored value. When
 * research mode is off, the entry is saved there instead. The static helper pushes the popup and
 * awaits a task that the callback completes.
 */
using System;
using System.Threading.Tasks;
using AiForms.Effects;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using ixlaZo.DependencyInterfaces;
using ixlaZo.Helpers;
using ixlaZo.Infrastructure;
using ixlaZo.Resources;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ixlaZo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfirmPasswordPopUp : PopupPage
    {
		#region Constructors

		readonly Dialogs _dialogs = (Dialogs)Shiny.ShinyHost.Resolve<Shiny.Extensions.Dialogs.IDialogs>();

        public ConfirmPasswordPopUp(Action<bool> setResultAction, bool isConfirmPassword)
        {
            InitializeComponent();
            this.isConfirmPassword = isConfirmPassword;
            this.setResultAction = setResultAction;
        }

        #endregion

        #region Lifecycle Methods

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Outside confirm mode only one entry is used, so the second is hidden.
            if (!isConfirmPassword) ConfirmPasswordEntry.IsVisible = false;

            EnterPasswordEntry.Unfocused += EnterPasswordEntry_Unfocused;

            if (Settings.IsResearchModeOn)
            {
                TitleLabel.Text = AppResources.EnterPasswordToExitResearchMode;
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // OK and Cancel null the callback after using it, so this reports false only when the
            // popup closes some other way.
            setResultAction?.Invoke(false);
            setResultAction = null;
        }

        #endregion

        #region Methods

        private void EnterPasswordEntry_Unfocused(object sender, FocusEventArgs e)
        {
            // In confirm mode, leaving the first entry moves focus straight to the second.
            if (isConfirmPassword) ConfirmPasswordEntry.Focus();
        }

        #endregion

        #region Clicked Methods

        private void CancelClicked(object sender, EventArgs e)
        {
            setResultAction?.Invoke(false);
            setResultAction = null;
            _ = Navigation.PopPopupAsync().ConfigureAwait(false);
        }

        private async void OKClicked(object sender, EventArgs e)
        {
            if (isConfirmPassword)
            {
                if(string.IsNullOrEmpty(EnterPasswordEntry.Text) || string.IsNullOrEmpty(ConfirmPasswordEntry.Text))
                {
                    await _dialogs.Alert(AppResources.EmptyPassword);
                    return;
                }

                if (!EnterPasswordEntry.Text.Equals(ConfirmPasswordEntry.Text))
                {
                    await _dialogs.Alert(AppResources.ConfirmPasswordNotMatching);
                    return;
                }
            }

            // Research mode on means the user is leaving it, so the entry is checked against the
            // stored password rather than saved.
            if (Settings.IsResearchModeOn)
            {
                // If nothing is stored, GetAsync gives null, and the comparison yields null rather
                // than true, so this counts as a mismatch.
                if ((await SecureStorage.GetAsync("researchmodepassword"))?.Equals(EnterPasswordEntry.Text) != true)
                {
                    await _dialogs.Alert(AppResources.PassWordDoesNotMatch);
                    return;
                }
                else
                    await SecureStorage.SetAsync("researchmodepassword", string.Empty);
            }
            else
                await SecureStorage.SetAsync("researchmodepassword", EnterPasswordEntry.Text);

            // The result is reported before the popup is popped, so the false from OnDisappearing
            // never overrides it.
            setResultAction?.Invoke(true);
            setResultAction = null;
            await Navigation.PopPopupAsync().ConfigureAwait(false);
        }

        #endregion
        
        #region Static Functions
        bool isConfirmPassword;
        Action<bool> setResultAction;

        public static async Task<bool> ConfirmPassword(INavigation navigation, bool isConfirmPassword = true)
        {
            var completionSource = new TaskCompletionSource<bool>();
            var confirmPasswordPopUp = new ConfirmPasswordPopUp((didConfirm) =>
            {
                try
                {
                    // TrySetResult ignores any call after the first instead of throwing.
                    completionSource.TrySetResult(didConfirm);
                }
                catch (Exception e)
                {
                    DependencyService.Get<ICrashlyticsService>().RecordException(e);
                }
            }, isConfirmPassword);

            // With a null navigation nothing is pushed and an already finished task is awaited.
            await (navigation?.PushPopupAsync(confirmPasswordPopUp) ?? Task.CompletedTask);
            // Returning false first for a null navigation avoids awaiting a task that no popup
            // would ever complete.
            return navigation != null && await completionSource.Task;
        }
        #endregion


    }
}
