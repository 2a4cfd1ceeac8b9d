using System;

namespace ixlaZo.DependencyInterfaces
{
    public interface ICrashlyticsService
    {
        void RecordException(Exception exception);
    }
}
