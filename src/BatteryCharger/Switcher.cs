using System.Windows.Controls;

namespace BatteryCharger
{
    /// <summary>
    /// Shows a page in the program's window; PageControl sets pageSwitcher to itself when it starts.
    /// </summary>
    public static class Switcher
    {
        public static PageControl pageSwitcher;

        public static void Switch(UserControl newPage)
        {
            pageSwitcher.Navigate(newPage);
        }
    }

    /// <summary>
    /// A page that takes a state when it is switched to.
    /// </summary>
    public interface ISwitchable
    {
        void UtilizeState(object state);
    }
}
