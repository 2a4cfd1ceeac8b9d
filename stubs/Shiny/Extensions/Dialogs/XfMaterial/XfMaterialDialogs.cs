// Stand-in for Shiny's XF.Material dialogs (Shiny.Extensions.Dialogs.XfMaterial): IDialogs over
// XF.Material's MaterialDialog.
using System.Threading.Tasks;
using Shiny.Extensions.Localization;
using XF.Material.Forms.UI.Dialogs;

namespace Shiny.Extensions.Dialogs.XfMaterial
{
    public class XfMaterialDialogs : IDialogs
    {
        public XfMaterialDialogs(IPlatform platform, ILocalizationSource localize)
        {
        }


        public virtual async Task Alert(string message, string title = null, string dismissText = null)
            => await MaterialDialog.Instance.ConfirmAsync(message, title, dismissText ?? "OK", null, null);


        public virtual async Task<bool> Confirm(string message, string title = null, string acceptText = null, string dismissText = null)
        {
            var result = await MaterialDialog.Instance.ConfirmAsync(message, title, acceptText ?? "OK", dismissText ?? "Cancel", null);
            return result ?? false;
        }


        /// <summary>
        /// Shows the message for the given time; no action is offered, so the answer is false.
        /// </summary>
        public Task<bool> Snackbar(string message, int durationMillis = 3000, string actionText = null)
            => this.LoadingTask(() => Task.Delay(durationMillis), message).ContinueWith(_ => false);
    }
}
