/*
 * Code-behind for a page that builds its content from its matching XAML markup when constructed.
 */
using System.ComponentModel;
using ixlaZo.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ixlaZo.Views
{
    [DesignTimeVisible(false)]
    public partial class AboutPage : ContentPage
    {
        public static string id = "]U";

        public AboutPage() =>
            InitializeComponent();
    }
}
