/*
 * Backs the About page. It sets a localized title, exposes OpenWebCommand, which asks
 * Xamarin.Essentials Launcher to open a fixed web address, and builds AppInfoSummary from a
 * localized title and the installed app's version string.
 */
using System;
using System.Windows.Input;

using Xamarin.Forms;
using Xamarin.Essentials;

using Shiny;
using ixlaZo.Services;
using Plugin.Settings;
using Rg.Plugins.Popup.Services;
using ixlaZo.ShinySetup;
using Shiny.Infrastructure;
using System.Linq.Expressions;
using Shiny.Net.Http;
using Shiny.Jobs;
using ixlaZo.Infrastructure;
using Shiny.Extensions.Dialogs;
using Xamarin.Forms.Xaml;
using ixlaZo.Models;
using Shiny.Net.Http.Infrastructure;
using Serilog;
using Shiny.Notifications;

namespace ixlaZo.ViewModels
{
    public class AboutViewModel : BaseViewModel
    {
        public AboutViewModel()
        {
            Title = Resources.AppResources.About;
            // TryOpenAsync returns whether the address could be opened, but the result is
            // discarded, so a failed open shows nothing to the user.
            OpenWebCommand = new Command(async () => await Launcher.TryOpenAsync("https://xamarin.com/platform"));
        }

        public ICommand OpenWebCommand { get; }

        public string AppInfoSummary => Resources.AppResources.IxlaZoVersionLongTitle + " " + AppInfo.VersionString;
    }
}
