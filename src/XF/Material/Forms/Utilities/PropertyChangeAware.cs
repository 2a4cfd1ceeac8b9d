/*
 * Base class that raises PropertyChanged through Set, which assigns a backing field and notifies
 * only when the stored value changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace XF.Material.Forms.Utilities
{
    internal abstract class PropertyChangeAware : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// When the field holds a non-default value it compares with the field's own Equals; when
        /// the field is default it assigns and notifies only for a non-default newValue. For an
        /// int, 0 to 0 does nothing, 0 to 5 notifies and 5 to 0 notifies.
        /// </summary>
        protected void Set<T>(ref T field, T newValue = default(T), [CallerMemberName] string propertyName = null!)
        {
            if (!EqualityComparer<T>.Default.Equals(field, default(T)))
            {
                if (field.Equals(newValue))
                {
                    return;
                }
            
                field = newValue;
            
                OnPropertyChanged(propertyName);
            
                return;
            }

            if (!EqualityComparer<T>.Default.Equals(newValue, default(T)))
            {
                field = newValue;
            
                OnPropertyChanged(propertyName);
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null!)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
