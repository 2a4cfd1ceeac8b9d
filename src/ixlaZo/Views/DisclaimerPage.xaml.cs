/*
 * A page that binds its XAML to itself, so a tapped element's string parameter is handed to the
 * system launcher.
 */
using System;
using System.Windows.Input;
using ixlaZo.Controls;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ixlaZo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DisclaimerPage : ContentPage
    {
        public static string id = "X(";

        /// <summary>
        /// A new Command is built on each read; TryOpenAsync asks the platform to open the URL
        /// rather than throwing when nothing can handle it.
        /// </summary>
        public ICommand TapCommand => new Command<string>(async (url) => await Launcher.TryOpenAsync(url));

        public DisclaimerPage()
        {
            InitializeComponent();
            // Makes XAML bindings such as TapCommand resolve against this page.
            BindingContext = this;
        }
    }
}
