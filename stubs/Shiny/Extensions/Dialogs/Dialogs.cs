// Stand-in for Shiny's dialogs abstraction (Shiny.Extensions.Dialogs): IDialogs and LoadingTask.
using System;
using System.Threading.Tasks;
using XF.Material.Forms.UI.Dialogs;

namespace Shiny.Extensions.Dialogs
{
    public interface IDialogs
    {
        Task Alert(string message, string title = null, string dismissText = null);
        Task<bool> Confirm(string message, string title = null, string acceptText = null, string dismissText = null);
    }


    public static class DialogExtensions
    {
        /// <summary>
        /// Shows the loading snackbar while the task runs; it is dismissed even when the task fails.
        /// </summary>
        public static async Task LoadingTask(this IDialogs dialogs, Func<Task> task, string message)
        {
            var loading = await MaterialDialog.Instance.LoadingSnackbarAsync(message);
            try
            {
                await task();
            }
            finally
            {
                await loading.DismissAsync();
            }
        }
    }
}
