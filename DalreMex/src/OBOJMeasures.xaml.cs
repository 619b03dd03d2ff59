using System.Windows.Controls;

namespace DalreMex
{
    /// <summary>
    /// Overbite and overjet of the case, in mm.
    /// </summary>
    public partial class OBOJMeasures : UserControl
    {
        public OBOJMeasures()
        {
            InitializeComponent();
        }
    }
}
