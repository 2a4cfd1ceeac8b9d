// Stand-in for AiForms.SettingsView's Section: a titled group of cells that follow its BindingContext.
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace AiForms.Renderers
{
    [ContentProperty(nameof(Cells))]
    public class Section : BindableObject
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Section), null);

        public Section()
        {
            Cells.CollectionChanged += (sender, e) => PassBindingContext();
        }

        public ObservableCollection<CellBase> Cells { get; } = new ObservableCollection<CellBase>();

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            PassBindingContext();
        }

        void PassBindingContext()
        {
            foreach (var cell in Cells)
                SetInheritedBindingContext(cell, BindingContext);
        }
    }
}
