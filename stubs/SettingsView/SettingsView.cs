// Stand-in for AiForms.SettingsView (AiForms.Renderers.SettingsView): a view holding sections of
// cells, with the look properties the app's XAML and styles set (kept, not drawn). The sections and
// cells follow its BindingContext; the phone stand-in lists them and taps command cells.
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace AiForms.Renderers
{
    [ContentProperty(nameof(Sections))]
    public class SettingsView : View
    {
        public static readonly BindableProperty SeparatorColorProperty = Create(nameof(SeparatorColor), typeof(Color));

        public static readonly BindableProperty HeaderBackgroundColorProperty = Create(nameof(HeaderBackgroundColor), typeof(Color));

        public static readonly BindableProperty CellBackgroundColorProperty = Create(nameof(CellBackgroundColor), typeof(Color));

        public static readonly BindableProperty CellTitleColorProperty = Create(nameof(CellTitleColor), typeof(Color));

        public static readonly BindableProperty CellValueTextColorProperty = Create(nameof(CellValueTextColor), typeof(Color));

        public static readonly BindableProperty CellTitleFontSizeProperty = Create(nameof(CellTitleFontSize), typeof(double));

        public static readonly BindableProperty CellValueTextFontSizeProperty = Create(nameof(CellValueTextFontSize), typeof(double));

        public static readonly BindableProperty CellDescriptionColorProperty = Create(nameof(CellDescriptionColor), typeof(Color));

        public static readonly BindableProperty CellDescriptionFontSizeProperty = Create(nameof(CellDescriptionFontSize), typeof(double));

        public static readonly BindableProperty CellAccentColorProperty = Create(nameof(CellAccentColor), typeof(Color));

        public static readonly BindableProperty SelectedColorProperty = Create(nameof(SelectedColor), typeof(Color));

        public static readonly BindableProperty HeaderTextColorProperty = Create(nameof(HeaderTextColor), typeof(Color));

        public static readonly BindableProperty FooterFontSizeProperty = Create(nameof(FooterFontSize), typeof(double));

        public static readonly BindableProperty FooterTextColorProperty = Create(nameof(FooterTextColor), typeof(Color));

        public static readonly BindableProperty HeaderFontFamilyProperty = Create(nameof(HeaderFontFamily), typeof(string));

        public static readonly BindableProperty FooterFontFamilyProperty = Create(nameof(FooterFontFamily), typeof(string));

        public static readonly BindableProperty CellTitleFontFamilyProperty = Create(nameof(CellTitleFontFamily), typeof(string));

        public static readonly BindableProperty CellHintFontFamilyProperty = Create(nameof(CellHintFontFamily), typeof(string));

        public static readonly BindableProperty CellValueTextFontFamilyProperty = Create(nameof(CellValueTextFontFamily), typeof(string));

        public static readonly BindableProperty CellDescriptionFontFamilyProperty = Create(nameof(CellDescriptionFontFamily), typeof(string));

        public static readonly BindableProperty HasUnevenRowsProperty = Create(nameof(HasUnevenRows), typeof(bool));

        public static readonly BindableProperty HeaderHeightProperty = Create(nameof(HeaderHeight), typeof(double));

        public static readonly BindableProperty HeaderFontSizeProperty = Create(nameof(HeaderFontSize), typeof(double));

        public static readonly BindableProperty HeaderPaddingProperty = Create(nameof(HeaderPadding), typeof(Thickness));

        public static readonly BindableProperty HeaderTextVerticalAlignProperty = Create(nameof(HeaderTextVerticalAlign), typeof(LayoutAlignment));

        public static readonly BindableProperty FooterPaddingProperty = Create(nameof(FooterPadding), typeof(Thickness));

        static BindableProperty Create(string name, Type type) => BindableProperty.Create(name, type, typeof(SettingsView));

        public SettingsView()
        {
            Sections.CollectionChanged += (sender, e) => PassBindingContext();
        }

        public ObservableCollection<Section> Sections { get; } = new ObservableCollection<Section>();

        public Color SeparatorColor
        {
            get => (Color)GetValue(SeparatorColorProperty);
            set => SetValue(SeparatorColorProperty, value);
        }

        public Color HeaderBackgroundColor
        {
            get => (Color)GetValue(HeaderBackgroundColorProperty);
            set => SetValue(HeaderBackgroundColorProperty, value);
        }

        public Color CellBackgroundColor
        {
            get => (Color)GetValue(CellBackgroundColorProperty);
            set => SetValue(CellBackgroundColorProperty, value);
        }

        public Color CellTitleColor
        {
            get => (Color)GetValue(CellTitleColorProperty);
            set => SetValue(CellTitleColorProperty, value);
        }

        public Color CellValueTextColor
        {
            get => (Color)GetValue(CellValueTextColorProperty);
            set => SetValue(CellValueTextColorProperty, value);
        }

        public double CellTitleFontSize
        {
            get => (double)GetValue(CellTitleFontSizeProperty);
            set => SetValue(CellTitleFontSizeProperty, value);
        }

        public double CellValueTextFontSize
        {
            get => (double)GetValue(CellValueTextFontSizeProperty);
            set => SetValue(CellValueTextFontSizeProperty, value);
        }

        public Color CellDescriptionColor
        {
            get => (Color)GetValue(CellDescriptionColorProperty);
            set => SetValue(CellDescriptionColorProperty, value);
        }

        public double CellDescriptionFontSize
        {
            get => (double)GetValue(CellDescriptionFontSizeProperty);
            set => SetValue(CellDescriptionFontSizeProperty, value);
        }

        public Color CellAccentColor
        {
            get => (Color)GetValue(CellAccentColorProperty);
            set => SetValue(CellAccentColorProperty, value);
        }

        public Color SelectedColor
        {
            get => (Color)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        public Color HeaderTextColor
        {
            get => (Color)GetValue(HeaderTextColorProperty);
            set => SetValue(HeaderTextColorProperty, value);
        }

        public double FooterFontSize
        {
            get => (double)GetValue(FooterFontSizeProperty);
            set => SetValue(FooterFontSizeProperty, value);
        }

        public Color FooterTextColor
        {
            get => (Color)GetValue(FooterTextColorProperty);
            set => SetValue(FooterTextColorProperty, value);
        }

        public string HeaderFontFamily
        {
            get => (string)GetValue(HeaderFontFamilyProperty);
            set => SetValue(HeaderFontFamilyProperty, value);
        }

        public string FooterFontFamily
        {
            get => (string)GetValue(FooterFontFamilyProperty);
            set => SetValue(FooterFontFamilyProperty, value);
        }

        public string CellTitleFontFamily
        {
            get => (string)GetValue(CellTitleFontFamilyProperty);
            set => SetValue(CellTitleFontFamilyProperty, value);
        }

        public string CellHintFontFamily
        {
            get => (string)GetValue(CellHintFontFamilyProperty);
            set => SetValue(CellHintFontFamilyProperty, value);
        }

        public string CellValueTextFontFamily
        {
            get => (string)GetValue(CellValueTextFontFamilyProperty);
            set => SetValue(CellValueTextFontFamilyProperty, value);
        }

        public string CellDescriptionFontFamily
        {
            get => (string)GetValue(CellDescriptionFontFamilyProperty);
            set => SetValue(CellDescriptionFontFamilyProperty, value);
        }

        public bool HasUnevenRows
        {
            get => (bool)GetValue(HasUnevenRowsProperty);
            set => SetValue(HasUnevenRowsProperty, value);
        }

        public double HeaderHeight
        {
            get => (double)GetValue(HeaderHeightProperty);
            set => SetValue(HeaderHeightProperty, value);
        }

        public double HeaderFontSize
        {
            get => (double)GetValue(HeaderFontSizeProperty);
            set => SetValue(HeaderFontSizeProperty, value);
        }

        public Thickness HeaderPadding
        {
            get => (Thickness)GetValue(HeaderPaddingProperty);
            set => SetValue(HeaderPaddingProperty, value);
        }

        public LayoutAlignment HeaderTextVerticalAlign
        {
            get => (LayoutAlignment)GetValue(HeaderTextVerticalAlignProperty);
            set => SetValue(HeaderTextVerticalAlignProperty, value);
        }

        public Thickness FooterPadding
        {
            get => (Thickness)GetValue(FooterPaddingProperty);
            set => SetValue(FooterPaddingProperty, value);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            PassBindingContext();
        }

        void PassBindingContext()
        {
            foreach (var section in Sections)
                SetInheritedBindingContext(section, BindingContext);
        }
    }
}
