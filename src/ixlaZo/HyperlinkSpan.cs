using System;
using Xamarin.Forms;
using Xamarin.Essentials;
namespace ixlaZo
{
    public class HyperlinkSpan : Span
    {
        public static readonly BindableProperty UrlProperty = BindableProperty.Create(
            propertyName: "Url",
            returnType: typeof(string),
            declaringType: typeof(HyperlinkSpan),
            defaultValue: default(string));

        public string Url
        {
            get { return (string)GetValue(UrlProperty); }
            set { SetValue(UrlProperty, value); }
        }

        public HyperlinkSpan()
        {
            TextDecorations = TextDecorations.Underline;
            TextColor = Color.Blue;

            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Command = new Command(async () => await Xamarin.Essentials.Launcher.TryOpenAsync(Url));

            GestureRecognizers.Add(tapGestureRecognizer);
        }
    }
}
