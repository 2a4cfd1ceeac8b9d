/*
 * Extends ObservableCollection with an Rx stream of change notifications and bulk operations that
 * fill the underlying Items list directly, skipping per-item events, then raise one notification
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Reactive;
using System.Reactive.Linq;
using Shiny;

namespace ixlaZo {
    public class ObservableList<T> : ObservableCollection<T> {

        public ObservableList() {
        }

        public ObservableList(IEnumerable<T> items) : base(items) {
        }

        /// <summary>
        /// Each subscription attaches its own handler and detaches it on disposal.
        /// </summary>
        public IObservable<Unit> WhenCollectionChanged() => Observable.Create<Unit>(ob => {
            NotifyCollectionChangedEventHandler handler = (s, a) => ob.Respond(Unit.Default);
            this.CollectionChanged += handler;
            return () => CollectionChanged -= handler;
        });

        public virtual void AddRange(IEnumerable<T> items) {
            // Copying first fixes the batch that is reported; e.g. Count 3 plus 2 items gives one
            // Add event at index 3.
            var added = new List<T>(items);
            var index = this.Count;
            foreach (var item in added)  {
                this.Items.Add(item);
            }
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, added, index));
        }

        public virtual void ReplaceAll(IEnumerable<T> items)
        {
            // Clear raises its own Reset before the final one.
            this.Clear();
            foreach (var item in items)
            {
                this.Items.Add(item);
            }
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
