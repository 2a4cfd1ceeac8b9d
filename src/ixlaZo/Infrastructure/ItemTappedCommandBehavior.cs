// Using so we can attach a view model command to list view, making it easy to process cell taps.

using Xamarin.Forms;
using System.Windows.Input;

namespace ixlaZo.Infrastructure
{
    /// <summary>
    /// Turns each ListView.ItemTapped event into a call of the bound command, passing the tapped
    /// item as the command parameter.
    /// </summary>
    public class ItemTappedCommandBehavior : AbstractBindableBehavior<ListView>
    {
        /// <summary>
        /// The default is null, and while it stays null, taps do nothing.
        /// </summary>
        public static readonly BindableProperty CommandProperty = BindableProperty.Create("Command", typeof(ICommand), typeof(ItemTappedCommandBehavior), null, BindingMode.OneWay);
        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        protected override void OnAttachedTo(ListView bindable)
        {
            base.OnAttachedTo(bindable);
            // The handler is removed in OnDetachingFrom, so taps stop reaching the command after
            // the behavior is detached.
            if (AssociatedObject != null)
                AssociatedObject.ItemTapped += OnItemTapped;
        }

        protected override void OnDetachingFrom(ListView bindable)
        {
            base.OnDetachingFrom(bindable);
            if (AssociatedObject != null)
                AssociatedObject.ItemTapped -= OnItemTapped;
        }

        private void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (Command == null || e.Item == null)
                return; //nothing to do

            // Both CanExecute and Execute get the tapped item, so the command can refuse taps on
            // some items.
            if (Command.CanExecute(e.Item))
                Command.Execute(e.Item);
        }
    }
}
