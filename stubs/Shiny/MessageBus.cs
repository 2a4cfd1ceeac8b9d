// Stand-in for Shiny's message bus (Shiny.IMessageBus): an in-process broadcast of objects.
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Shiny
{
    public interface IMessageBus
    {
        void Publish(object message);

        /// <summary>
        /// Every message of type T published from now on.
        /// </summary>
        IObservable<T> Listener<T>();
    }


    class MessageBus : IMessageBus
    {
        readonly ISubject<object> subject = Subject.Synchronize(new Subject<object>());

        public void Publish(object message) => this.subject.OnNext(message);

        public IObservable<T> Listener<T>() => this.subject.OfType<T>();
    }
}
