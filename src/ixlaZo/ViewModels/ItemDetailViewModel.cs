/*
 * Holds the Item for a detail page, which is null when none is passed, and a LearnMore command
 * that opens a fixed page in the system-preferred browser mode.
 */
using System;

using Xamarin.Forms;
using Xamarin.Essentials;

using ixlaZo.Models;

namespace ixlaZo.ViewModels
{
    public class ItemDetailViewModel : BaseViewModel
    {
        public Item Item { get; set; }
        public Command LearnMore { get; set; }
        public ItemDetailViewModel(Item item = null)
        {
            Item = item;
            LearnMore = new Command(async () => await Browser.OpenAsync("https://vendor.example", BrowserLaunchMode.SystemPreferred));
        }
    }
}
