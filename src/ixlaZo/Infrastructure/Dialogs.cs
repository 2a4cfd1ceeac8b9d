/*
 * Extends the Shiny XF Material dialog service. Alert and Confirm show material confirm dialogs on
 * the main thread with one shared configuration, and each call sets its tint before showing.
 * Snackbar feeds messages through a blocking queue to a background loop that shows, updates and
 * dismisses a single loading snackbar.
 */
using Serilog;
using System;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Xamarin.Forms;
using XF.Material.Forms.UI.Dialogs;
using System.Collections.Generic;
using Shiny;
using XF.Material.Forms.UI.Dialogs.Configurations;
using Shiny.Extensions.Dialogs.XfMaterial;
using ixlaZo.Resources;

namespace ixlaZo.Infrastructure
{
  public class Dialogs : Shiny.Extensions.Dialogs.XfMaterial.XfMaterialDialogs
  {
    readonly IPlatform platform;
    BlockingCollection<string> _bCollection;
    IMaterialModalPage snackbar;
    /// <summary>
    /// Shared by Alert and Confirm, so each of them sets TintColor before use because the other one
    /// changes it.
    /// </summary>
    readonly MaterialAlertDialogConfiguration _alertDialogConfiguration =
            new MaterialAlertDialogConfiguration
            {
              MessageTextColor = Color.Black,
              TintColor = Color.Accent,
              CornerRadius = 8,
              ButtonAllCaps = false,
              MessageFontFamily = "Sansation-Regular",
              TitleFontFamily = "Sansation-Bold",
              ButtonFontFamily = "Sansation-Bold"
            };
    public Dialogs(IPlatform platform) : base(platform, null)
    {
      this.platform = platform;
    }

    public override async Task Alert(string message, string title = null, string dismissText = null)
    {
      _alertDialogConfiguration.TintColor = Color.Accent;
      // Failures are logged and swallowed, so Alert completes even when the dialog cannot be
      // shown; Confirm has no such catch and lets exceptions reach its caller.
      try
      {
        await Device.InvokeOnMainThreadAsync(async () =>
        {
          await MaterialDialog.Instance.ConfirmAsync(message,
                                                              title,
                                                              AppResources.OK,
                                                              dismissText,
                                                              _alertDialogConfiguration);
        });
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Alert dialog failed.");
      }
    }


    public override async Task<bool> Confirm(string message, string title = null, string acceptText = null, string dismissText = null)
    {
      _alertDialogConfiguration.TintColor = Color.Black;
      bool? result = null;

      await Device.InvokeOnMainThreadAsync(async () =>
      {
        result = await MaterialDialog.Instance.ConfirmAsync(message,
                                                            title,
                                                            acceptText,
                                                            dismissText,
                                                            _alertDialogConfiguration);
      });
      // A null dialog result counts as false.
      return result.GetValueOrDefault();
    }


    public Task<bool> Snackbar(string message, int durationMillis = 3000, string actionText = null)
    {
      // Only the caller whose CompareExchange installs the queue starts the consumer loop. A
      // racing caller gets a non-null result back and just enqueues its message.
      if (_bCollection == null && System.Threading.Interlocked.CompareExchange(ref _bCollection, new BlockingCollection<string>(), null) == null)
      {
        _bCollection.Add(message);
        var thread = new Task(async () =>
        {
          while (true)
          {
            // Waits up to 2750 ms for the next message. A message that arrives in time opens the
            // snackbar or replaces its text, and a timeout dismisses it. Example: messages at 0 ms
            // and 1000 ms share one snackbar, which closes about 3750 ms in.
            if (_bCollection.TryTake(out var nextMessage, 2750))
            {
              if (snackbar == null)
                await Device.InvokeOnMainThreadAsync(async () => { snackbar = await MaterialDialog.Instance.LoadingSnackbarAsync(nextMessage); });
              else
                await Device.InvokeOnMainThreadAsync(() => { snackbar.MessageText = nextMessage; });
            }
            else if (snackbar != null)
            {
              await Device.InvokeOnMainThreadAsync(() => { snackbar.DismissAsync(); snackbar = null; });
            }
          }
        });
        thread.Start();
      }
      else
      {
        _bCollection.Add(message);
      }

      // Returns false at once without waiting for anything to show; the loop never exits.
      return Task.FromResult(false);
    }
  }
} 
