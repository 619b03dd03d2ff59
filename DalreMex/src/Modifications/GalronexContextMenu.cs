using System.Linq;
using System.Windows.Controls;

namespace DalreMex.Modifications
{
    /// <summary>
    /// Context menu whose items are found again by their header text.
    /// </summary>
    public class GalronexContextMenu : ContextMenu
    {
        public MenuItem CreateItem(string header)
        {
            var item = new MenuItem { Header = header };
            Items.Add(item);
            return item;
        }

        public MenuItem GetMenuItem(string header)
        {
            return Items.OfType<MenuItem>().FirstOrDefault(p => Equals(p.Header, header));
        }
    }
}
