/*
 * A user control that lists the selected tooth's movements per aligner, plus the flat row type it
 * displays. Callers fill the table through Items, which hands out the inner list's own
 * ItemCollection, so rows added there appear in the list at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalreMex.Modeling;

namespace DalreMex.CustomUIs
{
    /// <summary>
    /// The selected tooth's movements per aligner, up to its next objective.
    /// </summary>
    public partial class ToothObjectivesTable : UserControl
    {
        public ToothObjectivesTable()
        {
            // This creates ObjectivesList from the XAML, and Items depends on it.
            InitializeComponent();
        }

        public ItemCollection Items => ObjectivesList.Items;
    }

    /// <summary>
    /// One row of the objectives table.
    /// </summary>
    public class ToothSetupObjectives
    {
        /// <summary>
        /// Movement values are held as display strings, so whoever builds the row must format the
        /// numbers first.
        /// </summary>
        public string IntrudeExtrude { get; set; }
        public string TransBuccalLingual { get; set; }
        public string TransMesialDistal { get; set; }
        public string RotMesialDistal { get; set; }
        public string AngMesialDistal { get; set; }
        public string InclBuccalLingual { get; set; }
        public string AlignerNumber { get; set; }
        public string ConfirmText { get; set; }
        public Brush AlignerColor { get; set; }
        public Brush LeftColor { get; set; }
        public double Speed { get; set; }
        public int AlignerKey { get; set; }
        public Visibility DeleteVisible { get; set; }
        public Visibility SpeedVisible { get; set; }
        public Visibility ConfirmVisible { get; set; }
        public ToothGalronexVisual3D Tooth { get; set; }
        public bool Confirmed { get; set; }
    }
}
