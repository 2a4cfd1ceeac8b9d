// Stand-in for Shiny's localization source (Shiny.Extensions.Localization); the app passes none.
namespace Shiny.Extensions.Localization
{
    public interface ILocalizationSource
    {
    }
}
