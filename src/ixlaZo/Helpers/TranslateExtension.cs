/*
 * XAML markup extension that uses Text as a key into the embedded app resources, for the culture
 * CrossMultilingual reports. It returns the key itself when no translation exists and an empty
 * string when Text is null.
 */
using System.Globalization;
using System.Reflection;
using System.Resources;

using Plugin.Multilingual;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;

namespace ixlaZo.Helpers
{
  /// <summary>
  /// TranslateExtension
  /// </summary>
  [ContentProperty( "Text" )]
  public class TranslateExtension : IMarkupExtension
  {
    const string ResourceId = "ixlaZo.Resources.AppResources";

    /// <summary>
    /// Created on first use and shared by every instance.
    /// </summary>
    static readonly Lazy<ResourceManager> resmgr = new Lazy<ResourceManager>(
        () => new ResourceManager(
            ResourceId,
            typeof( TranslateExtension ).GetTypeInfo().Assembly ) );

    public string Text { get; set; }

    public object ProvideValue( IServiceProvider serviceProvider )
    {
      if( Text == null )
      {
        return "";
      }

      CultureInfo ci = CrossMultilingual.Current.CurrentCultureInfo;

      string translation = resmgr.Value.GetString( Text, ci );
      if( translation == null )
      {
        translation = Text;
      }
      return translation;
    }
  }
}
