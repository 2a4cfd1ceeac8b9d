// Stand-in for XF.Material's dialogs (XF.Material.Forms.UI.Dialogs): each dialog is a ContentPage
// kept in MaterialDialog.OpenDialogs (last = top), which the phone stand-in shows above everything
// else; tapping one of its buttons closes it and answers the dialog.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using XF.Material.Forms.UI.Dialogs.Configurations;

namespace XF.Material.Forms.UI.Dialogs
{
    public interface IMaterialDialog
    {
        Task<bool?> ConfirmAsync(string message, string title, string confirmingText, string dismissiveText, MaterialAlertDialogConfiguration configuration = null);

        Task<IMaterialModalPage> LoadingSnackbarAsync(string message);
    }


    public interface IMaterialModalPage
    {
        string MessageText { get; set; }

        Task DismissAsync();
    }


    public class MaterialDialog : IMaterialDialog
    {
        static readonly List<Page> openDialogs = new List<Page>();

        public static IMaterialDialog Instance { get; } = new MaterialDialog();

        /// <summary>
        /// Phone hook: the dialog pages now shown, last = top. Changed on the main thread only.
        /// </summary>
        public static IReadOnlyList<Page> OpenDialogs => openDialogs;

        /// <summary>
        /// A page with the title (if any), the message and one button per choice: true for the
        /// confirming text, false for the dismissive one.
        /// </summary>
        public Task<bool?> ConfirmAsync(string message, string title, string confirmingText, string dismissiveText, MaterialAlertDialogConfiguration configuration = null)
        {
            var result = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
            var layout = new StackLayout();
            var page = new ContentPage { Content = layout };
            if (title != null)
                layout.Children.Add(new Label { Text = title });
            layout.Children.Add(new Label { Text = message });
            layout.Children.Add(Choice(page, confirmingText, true, result));
            if (dismissiveText != null)
                layout.Children.Add(Choice(page, dismissiveText, false, result));

            OnMainThread(() => openDialogs.Add(page));
            return result.Task;
        }

        public Task<IMaterialModalPage> LoadingSnackbarAsync(string message)
        {
            var snackbar = new LoadingSnackbar(message);
            OnMainThread(() => openDialogs.Add(snackbar));
            return Task.FromResult<IMaterialModalPage>(snackbar);
        }

        static Button Choice(Page page, string text, bool answer, TaskCompletionSource<bool?> result)
        {
            var button = new Button { Text = text };
            button.Clicked += (sender, e) =>
            {
                openDialogs.Remove(page);
                result.TrySetResult(answer);
            };
            return button;
        }

        internal static void OnMainThread(Action action)
        {
            if (Device.IsInvokeRequired)
                Device.BeginInvokeOnMainThread(action);
            else
                action();
        }


        class LoadingSnackbar : ContentPage, IMaterialModalPage
        {
            readonly Label label;

            public LoadingSnackbar(string message)
            {
                label = new Label { Text = message };
                Content = label;
            }

            public string MessageText
            {
                get => label.Text;
                set => label.Text = value;
            }

            public Task DismissAsync()
            {
                OnMainThread(() => openDialogs.Remove(this));
                return Task.CompletedTask;
            }
        }
    }
}
