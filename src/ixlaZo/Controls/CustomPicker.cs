using Xamarin.Forms;

namespace ixlaZo.Controls
{
    /// <summary>
    /// The region list of the sign-in form: a picker whose platform renderer draws the selected
    /// item in its own font and colours.
    /// </summary>
    public class CustomPicker : Picker
    {
        public static readonly BindableProperty SelectedItemFontFamilyProperty =
            BindableProperty.Create(nameof(SelectedItemFontFamily), typeof(string), typeof(CustomPicker), null);
        public static readonly BindableProperty SelectedTextColorProperty =
            BindableProperty.Create(nameof(SelectedTextColor), typeof(Color), typeof(CustomPicker), Color.Default);
        public static readonly BindableProperty SelectedBackgroundColorProperty =
            BindableProperty.Create(nameof(SelectedBackgroundColor), typeof(Color), typeof(CustomPicker), Color.Default);

        public string SelectedItemFontFamily
        {
            get => (string)GetValue(SelectedItemFontFamilyProperty);
            set => SetValue(SelectedItemFontFamilyProperty, value);
        }

        public Color SelectedTextColor
        {
            get => (Color)GetValue(SelectedTextColorProperty);
            set => SetValue(SelectedTextColorProperty, value);
        }

        public Color SelectedBackgroundColor
        {
            get => (Color)GetValue(SelectedBackgroundColorProperty);
            set => SetValue(SelectedBackgroundColorProperty, value);
        }
    }
}
