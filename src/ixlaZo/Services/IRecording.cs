using System.Threading.Tasks;

namespace ixlaZo.Services
{
    /// <summary>
    /// Keeps the app alive and visible while a recording runs (the foreground service).
    /// </summary>
    public interface IRecording
    {
        Task Start(string notiMsg);
        Task Stop();
    }
}
