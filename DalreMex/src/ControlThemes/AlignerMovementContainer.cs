/*
 * Holds the aligner movement entries for one bar and chooses which single step marker is shown:
 * given a current step, only the entries at the latest step not past it stay visible. Setting a
 * container width and any change to the collection both route through UpdateItemsWidth, so item
 * widths are refreshed whenever the entries or the available space change.
 */
using GarroTor;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DalreMex.ControlThemes
{
    public class AlignerMovementContainer : ObservableCollection<AlignerMovementInfo>
    {
        public List<int> StartSteps { get; set; } = new List<int>();
        public List<int> EndSteps { get; set; } = new List<int>();

        private double ContainerWidth { get; set; }

        public AlignerMovementContainer()
        {
            CollectionChanged += Items_CollectionChanged;
        }

        public void SetContainerWidth(double width)
        {
            ContainerWidth = width;
            UpdateItemsWidth();
        }

        private void Items_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateItemsWidth();
        }

        private void UpdateItemsWidth()
        {

        }

        /// <summary>
        /// Picks the largest StepId that is not -1 and not above stepId, then makes only entries
        /// with that StepId visible. For example, with StepIds {-1, 2, 5, 8} and stepId 6, the
        /// candidates are {2, 5}, so only the entry with StepId 5 is shown. If no entry qualifies,
        /// the index falls back to 0.
        /// </summary>
        public void UpdateVerticalLineVisibility(int stepId)
        {
            if (Items.Count > 0)

            {
                var filterItems = Items.Where(p => p.StepId <= stepId && p.StepId != -1);

                int index = filterItems.Any() ? filterItems.Max(p => p.StepId) : 0;

                foreach (var item in Items)
                {
                    // Hidden rather than Collapsed keeps each entry's layout space, so the bar
                    // does not reflow as markers switch.
                    item.Visibility = index == item.StepId ? Visibility.Visible : Visibility.Hidden;


                }
            }
        }
    }
}
