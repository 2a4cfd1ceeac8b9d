// Stand-in for Xamarin.CommunityToolkit's TranslateExtension (xct:Translate), plus the attached
// property xct:TranslateExtension.Text the app's XAML uses: it sets the translated text on the
// element's Text (labels, buttons) or else its Title (SettingsView sections and cells).
// The extension's content property is Key, not Text: XAML would take a Text on the extension
// itself for the attached property and fail, as the extension is no BindableObject.
using System;
using System.Reflection;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

[assembly: XmlnsDefinition("http://xamarin.com/schemas/2020/toolkit", "Xamarin.CommunityToolkit.Extensions")]

namespace Xamarin.CommunityToolkit.Extensions
{
    [ContentProperty(nameof(Key))]
    public class TranslateExtension : IMarkupExtension<string>
    {
        public static readonly BindableProperty TextProperty =
            BindableProperty.CreateAttached("Text", typeof(string), typeof(TranslateExtension), null, propertyChanged: OnTextChanged);

        public static string GetText(BindableObject bindable) => (string)bindable.GetValue(TextProperty);

        public string Key { get; set; }

        public string ProvideValue(IServiceProvider serviceProvider) => LocalizationResourceManager.Current[Key];

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);

        static void OnTextChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var target = FindProperty(bindable, "TextProperty") ?? FindProperty(bindable, "TitleProperty");
            bindable.SetValue(target, LocalizationResourceManager.Current[(string)newValue]);
        }

        static BindableProperty FindProperty(BindableObject bindable, string fieldName)
            => bindable.GetType().GetField(fieldName, BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null) as BindableProperty;
    }
}
