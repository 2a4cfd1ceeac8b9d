/*
 * Holds notification-style state (title, message, progress, total, indeterminate flag) in
 * properties written through the base class's Set, and forwards Start and Stop to the platform
 * IRecordingService. Start assigns Title and Message before starting that service.
 */
using System;
using System.Threading.Tasks;
using Shiny;
using ixlaZo.DependencyInterfaces;
using Xamarin.Forms;

namespace ixlaZo.Services
{
    public partial class RecordingMgr : NotifyPropertyChanged, IRecording
    {
        string title;
        string message;
        int progress;
        int total;
        bool indeterministic;
        /// <summary>
        /// Resolved through DependencyService on every access rather than cached.
        /// </summary>
        IRecordingService RecordingSvc => DependencyService.Get<IRecordingService>();

        /// <summary>
        /// Runs synchronously; awaiting Task.CompletedTask only satisfies the Task-returning
        /// signature.
        /// </summary>
        public async Task Start(string notiMsg)
        {
            Title = "PelleLor";
            Message = notiMsg;
            RecordingSvc.Start();
            await Task.CompletedTask;
        }
        public async Task Stop()
        {
            RecordingSvc.Stop();
            await Task.CompletedTask;
        }

        public string Title
        {
            get => title;
            set => Set(ref this.title, value);
        }
        public string Message
        {
            get => message;
            set => Set(ref this.message, value);
        }
        public int Progress
        {
            get => progress;
            set => Set(ref this.progress, value);
        }
        public int Total
        {
            get => total;
            set => Set(ref this.total, value);
        }
        public bool IsIndeterministic
        {
            get => indeterministic;
            set => Set(ref this.indeterministic, value);
        }
    }
}
