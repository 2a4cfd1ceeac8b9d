// Stand-in for XF.Material's init (XF.Material.Forms.Material): the dialogs need no set-up here.
using Xamarin.Forms;

namespace XF.Material.Forms
{
    public static class Material
    {
        public static void Init(Application application)
        {
        }
    }
}
