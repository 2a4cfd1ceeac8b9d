using System;

using Xamarin.Forms;

namespace ixlaZo.Infrastructure
{
    /// <summary>
    /// A behavior that keeps the view it is attached to and shares its BindingContext, so the
    /// behavior's own properties can bind to the view model.
    /// </summary>
    public abstract class AbstractBindableBehavior<T> : Behavior<T> where T : BindableObject
    {
        // Still set during OnDetachingFrom, after the base call, so subclasses can unhook from it.
        public T AssociatedObject { get; private set; }

        protected override void OnAttachedTo(T bindable)
        {
            base.OnAttachedTo(bindable);
            AssociatedObject = bindable;
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += OnAssociatedBindingContextChanged;
        }

        protected override void OnDetachingFrom(T bindable)
        {
            base.OnDetachingFrom(bindable);
            bindable.BindingContextChanged -= OnAssociatedBindingContextChanged;
            BindingContext = null;
        }

        void OnAssociatedBindingContextChanged(object sender, EventArgs e)
        {
            BindingContext = AssociatedObject.BindingContext;
        }
    }
}
