// Stand-in for Shiny's AccessState (namespace Shiny): what a permission or adapter allows.
namespace Shiny
{
    public enum AccessState
    {
        Unknown,
        NotSupported,
        Disabled,
        Restricted,
        Denied,
        Available
    }
}
