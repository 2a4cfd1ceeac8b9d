using Xamarin.Forms;

namespace ixlaZo.Controls
{
    /// <summary>
    /// The recorder list: a picker whose platform renderer shows every item at once and draws the
    /// selected one in SelectedTextColor.
    /// </summary>
    public class PickerView : Picker
    {
        public static readonly BindableProperty SelectedTextColorProperty =
            BindableProperty.Create(nameof(SelectedTextColor), typeof(Color), typeof(PickerView), Color.Default);

        public Color SelectedTextColor
        {
            get => (Color)GetValue(SelectedTextColorProperty);
            set => SetValue(SelectedTextColorProperty, value);
        }
    }
}
