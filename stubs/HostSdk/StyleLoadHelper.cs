// Stand-in for the host's theme library. The host's themes are not shipped, so LoadStyle leaves
// the element with its own styles.
using System.Windows;

namespace Truk.Plugin.Themes
{
    public class StyleLoadHelper
    {
        public static readonly StyleLoadHelper instance = new StyleLoadHelper();

        public void LoadStyle(FrameworkElement element)
        {
        }
    }
}
