// Stand-in for Shiny's local notifications (Shiny.Notifications): the manager keeps what is shown
// and its channels, and tells the phone through PhoneNotifications.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Shiny.Notifications
{
    public enum ChannelImportance
    {
        Low,
        Normal,
        High,
        Critical
    }


    public class Channel
    {
        public string Identifier { get; set; }
        public ChannelImportance Importance { get; set; } = ChannelImportance.Normal;
    }


    public class Notification
    {
        /// <summary>
        /// 0 = the manager picks a fresh id when sending.
        /// </summary>
        public int Id { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Channel { get; set; }
        public int? BadgeCount { get; set; }
    }


    public interface INotificationManager
    {
        Task<AccessState> RequestAccess();
        Task Send(Notification notification);
        Task Cancel(int id);
        Task AddChannel(Channel channel);

        /// <summary>
        /// The channel with that identifier, or null.
        /// </summary>
        Task<Channel> GetChannel(string identifier);
    }


    /// <summary>
    /// Phone hooks: the phone prints a line for each notification shown and canceled.
    /// </summary>
    public static class PhoneNotifications
    {
        public static event Action<Notification> NotificationSent;
        public static event Action<int> NotificationCanceled;

        internal static void RaiseSent(Notification notification) => NotificationSent?.Invoke(notification);
        internal static void RaiseCanceled(int id) => NotificationCanceled?.Invoke(id);
    }


    class NotificationManager : INotificationManager
    {
        readonly ConcurrentDictionary<int, Notification> shown = new ConcurrentDictionary<int, Notification>();
        readonly ConcurrentDictionary<string, Channel> channels = new ConcurrentDictionary<string, Channel>();
        int lastId = 100;


        public Task<AccessState> RequestAccess() => Task.FromResult(AccessState.Available);


        public Task Send(Notification notification)
        {
            if (notification.Id == 0)
                notification.Id = Interlocked.Increment(ref this.lastId);

            this.shown[notification.Id] = notification;
            PhoneNotifications.RaiseSent(notification);
            return Task.CompletedTask;
        }


        public Task Cancel(int id)
        {
            if (this.shown.TryRemove(id, out _))
                PhoneNotifications.RaiseCanceled(id);

            return Task.CompletedTask;
        }


        public Task AddChannel(Channel channel)
        {
            this.channels[channel.Identifier] = channel;
            return Task.CompletedTask;
        }


        public Task<Channel> GetChannel(string identifier)
            => Task.FromResult(this.channels.TryGetValue(identifier, out var channel) ? channel : null);
    }


    public static class NotificationExtensions
    {
        /// <summary>
        /// Shows a notification with a fresh id.
        /// </summary>
        public static Task Send(this INotificationManager manager, string title, string message)
            => manager.Send(new Notification { Title = title, Message = message });
    }
}
