namespace ixlaZo.DependencyInterfaces
{
    /// <summary>
    /// The platform's foreground service shown while recording.
    /// </summary>
    public interface IRecordingService
    {
        void Start();
        void Stop();
    }
}
