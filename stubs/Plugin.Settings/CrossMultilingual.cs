// Stand-in for Plugin.Multilingual: the current culture is the phone's UI culture.
using System.Globalization;

namespace Plugin.Multilingual
{
    public interface IMultilingual
    {
        CultureInfo CurrentCultureInfo { get; }
    }


    public static class CrossMultilingual
    {
        public static IMultilingual Current { get; } = new PhoneMultilingual();
    }


    class PhoneMultilingual : IMultilingual
    {
        public CultureInfo CurrentCultureInfo => CultureInfo.CurrentUICulture;
    }
}
