using Xamarin.Forms;

namespace ixlaZo.Controls
{
    /// <summary>
    /// An entry whose platform renderer draws no underline or border of its own.
    /// </summary>
    public class BorderlessEntry : Entry
    {
    }
}
