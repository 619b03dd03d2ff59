/*
 * Keeps the main window's section slider and the per-tooth aligner sections of the 3D visuals in
 * step, and adds a few lookups and a speed panel refresh. Adding or deleting a section first edits
 * the slider ticks, then the tooth visuals, then calls ReOrganizeSections, which rebuilds the
 * ticks from the first tooth visual's Aligners keys. After each change the slider's value goes to
 * the smallest tick and its range to the smallest and largest ticks, and Update(false) runs. Other
 * members match a tooth by arch and point counts, read bracket positions from the case folder,
 * fetch a base revision from CoreRevisions, and fill the tooth speed text boxes.
 */
using DalreMex.Helpers;
using DalreMex.Modeling;
using Accord.Video.FFMPEG;
using TorviLio;
using DynamicProperty;
using Microsoft.Threading.Tasks;
using Mindscape.Raygun4Net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalreMex
{
    public partial class MainViewModel : Observable, INotifyPropertyChanged
    {
        #region  Methods  

        /// <summary>
        /// With onlySlideBar true, only the slider ticks change and the previous section is cloned.
        /// Otherwise the tooth, and when onlyMe is false every other tooth too, gets the new
        /// section before the ticks are rebuilt. The returned collection is the one edited here;
        /// ReOrganizeSections later installs a new collection on the slider.
        /// </summary>
        public DoubleCollection AddDelaySection(int id, ToothGalronexVisual3D tooth, bool onlySlideBar = false, bool onlyMe = true)
        {
            var ticks = mainWindow.SectionsSlider.Ticks;
            ticks.Add(id);
            mainWindow.SectionsSlider.Ticks = ticks;

            // The slider is reset to the first section. For example, ticks {0, 100} plus id 50
            // give value 0, minimum 0 and maximum 100.
            mainWindow.SectionsSlider.Value = mainWindow.SectionsSlider.Ticks.Min();
            mainWindow.CurrSection = mainWindow.SectionsSlider.Ticks.Min();
            mainWindow.SectionsSlider.Maximum = mainWindow.SectionsSlider.Ticks.Max();
            mainWindow.SectionsSlider.Minimum = mainWindow.SectionsSlider.Ticks.Min();
            if (!onlySlideBar)
            {
                // The filter is on ObjectId, so every tooth visual sharing the given tooth's
                // ObjectId gets the section, not only that instance.
                foreach (var toothGalronexVisual3D in ((AllVisuals).OfType<ToothGalronexVisual3D>()).Where(p => p.ObjectId == tooth.ObjectId))
                {
                    toothGalronexVisual3D.AddSection(id);
                }

                if (!onlyMe)
                {
                    foreach (var toothGalronexVisual3D in ((AllVisuals).OfType<ToothGalronexVisual3D>()).Where(p => p.ObjectId != tooth.ObjectId))
                    {
                        // Teeth other than the given one get the section through
                        // AddSectionInCurrentSetup rather than AddSection.
                        toothGalronexVisual3D.AddSectionInCurrentSetup(id);
                    }
                }

                ReOrganizeSections();
            }

            foreach (BaseGalronexVisual3D visual3D in (AllVisuals).OfType<BaseGalronexVisual3D>())
            {
                // This runs even when onlySlideBar is true. Every base visual receives the current
                // section plus 100, so section 0 passes 100.
                visual3D.ClonePreviousSection(ModelStatus.Section + 100);
            }

            Update(false);

            return ticks;
        }

        /// <summary>
        /// Removes a section from the slider and from every tooth visual, then rebuilds the ticks
        /// from the aligner data.
        /// </summary>
        public void DeleteSection(int id)
        {
            var ticks = mainWindow.SectionsSlider.Ticks;

            // Nothing is deleted when two or fewer ticks remain. For example, with {0, 100} a
            // delete of 100 returns at once, so the slider keeps at least two ticks.
            if (ticks.Count <= 2)
            {
                return;
            }

            // If id is not a tick, Remove leaves the collection unchanged, but the teeth are still
            // asked to delete it and the ticks are still rebuilt.
            ticks.Remove(id);
            mainWindow.SectionsSlider.Ticks = ticks;
            mainWindow.SectionsSlider.Value = mainWindow.SectionsSlider.Ticks.Min();
            mainWindow.CurrSection = mainWindow.SectionsSlider.Ticks.Min();
            mainWindow.SectionsSlider.Maximum = mainWindow.SectionsSlider.Ticks.Max();
            mainWindow.SectionsSlider.Minimum = mainWindow.SectionsSlider.Ticks.Min();

            foreach (var toothGalronexVisual3D in (AllVisuals).OfType<ToothGalronexVisual3D>())
            {
                toothGalronexVisual3D.DeleteSection(id);
            }

            ReOrganizeSections();

            Update(false);
        }

        /// <summary>
        /// Makes the slider ticks match the Aligners keys of the first tooth visual only, sorted
        /// ascending. First() throws when AllVisuals holds no tooth visual.
        /// </summary>
        private void ReOrganizeSections()
        {
            var ticks =
                (AllVisuals
                    .OfType<ToothGalronexVisual3D>()
                    .First()
                    .Aligners.Keys).OrderBy(p => p).Select(p => (double)p).ToList();
            mainWindow.SectionsSlider.Ticks = new DoubleCollection(ticks);

            // With no aligner keys left, sections 0 and 100 are added again and both are marked as
            // setup on every tooth.
            if (mainWindow.SectionsSlider.Ticks.Count == 0)
            {
                mainWindow.SectionsSlider.Ticks = new DoubleCollection();
                AddSection(0, false);
                AddSection(100, false);

                foreach (var toothGalronexVisual3D in (AllVisuals).OfType<ToothGalronexVisual3D>())
                {
                    toothGalronexVisual3D.Aligners[0].IsSetup = true;
                    // These indexers expect AddSection to have created keys 0 and 100 in each
                    // tooth's Aligners.
                    toothGalronexVisual3D.Aligners[0 + 100].IsSetup = true;
                }
            }

            // As in the add and delete paths, the slider goes back to its first tick and its range
            // spans all ticks.
            mainWindow.SectionsSlider.Value = mainWindow.SectionsSlider.Ticks.Min();
            mainWindow.CurrSection = mainWindow.SectionsSlider.Ticks.Min();
            mainWindow.SectionsSlider.Maximum = mainWindow.SectionsSlider.Ticks.Max();
            mainWindow.SectionsSlider.Minimum = mainWindow.SectionsSlider.Ticks.Min();
            Update(false);
        }

        public int TotalSections { get; set; }

        #endregion  Methods  

        #region  Methods  

        /// <summary>
        /// Matches on the arch name, TotalPoints and DistinctPoints, and returns the first match or
        /// null. Two teeth with equal counts on the same arch cannot be told apart.
        /// </summary>
        public ToothGalronexVisual3D GetToothByGeometry(ToothAxisData data)
        {
            return AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch.ToString() == data.Arch && p.TotalPoints == data.TotalPoints && p.DistinctPoints == data.DistinctPoints);
        }

        #endregion  Methods  

        #region  Methods  

        public async Task<List<BracketPositionData>> ReadBracketPositions()
        {
            // The bracket file is BracketsAxis.bax in the case folder, parsed by
            // ParseBracketsAsync.
            var result = await ParseBracketsAsync(System.IO.Path.Combine(CaseFolder, "BracketsAxis.bax"));
            return result;
        }

        internal BaseRevision GetBaseTagFromCoreRevision(BaseGalronexVisual3D baseGalronexVisual3D)
        {
            if (CoreRevisions != null && CoreRevisions.Count > 0)
            {
                // Takes the last entry in CoreRevisions' enumeration order, despite the variable
                // name.
                var firstRevisionPath = CoreRevisions.Last<KeyValuePair<string, CloudRevision>>();

                var firstRevision = firstRevisionPath.Value.CloudItemRevisions.Where((CloudItemRevision p) => p.ObjectID == baseGalronexVisual3D.ObjectId).FirstOrDefault();

                if (firstRevision != null)
                {
                    // Revision is typed as object. It may already be a BaseRevision, or a value
                    // whose ToString() gives JSON, such as a Json.NET token, which is deserialized
                    // below.
                    object rev = firstRevision.Revision;

                    if (rev is BaseRevision)
                    {
                        return rev as BaseRevision;
                    }
                    return (BaseRevision)JsonConvert.DeserializeObject<BaseRevision>(rev.ToString());
                }
            }
            // Null comes back when there are no core revisions or when the last one has no item
            // with this visual's ObjectId.
            return null;
        }

        #endregion  Methods  

        #region  Public Properties  

        public List<BracketPositionData> BracketPositions { get; set; }

        #endregion  Public Properties  

        #region  Methods  

        /// <summary>
        /// Sets TootAxisData to a new empty list and returns. Being async void, it cannot be
        /// awaited, and callers cannot catch its exceptions.
        /// </summary>
        public async void LoadToothAxis()
        {
            string currentModelFolder = CaseFolder;
            var relativeResult = new List<ToothAxisData>();
            var originalResult = new List<ToothAxisData>();

            TootAxisData = new List<ToothAxisData>();

            return;
        }

        public void UpdateToothSpeedUI()
        {
            // The null-conditional check covers both a missing selected tooth and a tooth with no
            // current aligner; either case falls through to hiding the panel.
            if (mainWindow.ViewPort1.SelectedTooth?.CurrentAligner != null)
            {
                // Values are shown only for an aligner that is a setup or has an objective; any
                // other aligner hides the speed panel.
                if (mainWindow.ViewPort1.SelectedTooth.CurrentAligner.IsSetup || mainWindow.ViewPort1.SelectedTooth.CurrentAligner.Objective != null)
                {
                    // Invariant culture always writes '.' as the decimal separator, whatever the
                    // user's locale.
                    mainWindow.AlignerCombinedSpeedTextBox.Text = mainWindow.ViewPort1.SelectedTooth.CurrentAligner.MaxSpeed.ToString(CultureInfo.InvariantCulture);
                    mainWindow.TranslationSpeedTextBox.Text = mainWindow.ViewPort1.SelectedTooth.CurrentAligner.MaxTranslationSpeed.ToString(CultureInfo.InvariantCulture);
                    mainWindow.RotationSpeedTextBox.Text = mainWindow.ViewPort1.SelectedTooth.CurrentAligner.MaxRotationAngulationSpeed.ToString(CultureInfo.InvariantCulture);
                    mainWindow.TranslationRatioTextBox.Text = mainWindow.ViewPort1.SelectedTooth.CurrentAligner.TranslationMultiplyer.ToString(CultureInfo.InvariantCulture);
                    mainWindow.MaxIntrude.Text = mainWindow.ViewPort1.SelectedTooth.CurrentAligner.MaximumSpeedData.Intrude.ToString(CultureInfo.InvariantCulture);
                    mainWindow.MaxExtrude.Text = mainWindow.ViewPort1.SelectedTooth.CurrentAligner.MaximumSpeedData.Extrude.ToString(CultureInfo.InvariantCulture);
                    mainWindow.MaxTranslationMesial.Text = mainWindow.ViewPort1.SelectedTooth.CurrentAligner.MaximumSpeedData.TranslationMesial.ToString(CultureInfo.InvariantCulture);
                    mainWindow.MaxTranslationDistal.Text = mainWindow.ViewPort1.SelectedTooth.CurrentAligner.MaximumSpeedData.TranslationDistal.ToString(CultureInfo.InvariantCulture);
                    mainWindow.MaxTranslationBuccal.Text = mainWindow.ViewPort1.SelectedTooth.CurrentAligner.MaximumSpeedData.TranslationBuccal.ToString(CultureInfo.InvariantCulture);
                    mainWindow.MaxTranslationLingual.Text = mainWindow.ViewPort1.SelectedTooth.CurrentAligner.MaximumSpeedData.TranslationLingual.ToString(CultureInfo.InvariantCulture);
                    mainWindow.MaxRotationMesial.Text = mainWindow.ViewPort1.SelectedTooth.CurrentAligner.MaximumSpeedData.RotationMesial.ToString(CultureInfo.InvariantCulture);
                    mainWindow.MaxRotationDistal.Text = mainWindow.ViewPort1.SelectedTooth.CurrentAligner.MaximumSpeedData.RotationDistal.ToString(CultureInfo.InvariantCulture);
                    mainWindow.MaxAngulationDistal.Text = mainWindow.ViewPort1.SelectedTooth.CurrentAligner.MaximumSpeedData.AngulationDistal.ToString(CultureInfo.InvariantCulture);
                    mainWindow.MaxAngulationMesial.Text = mainWindow.ViewPort1.SelectedTooth.CurrentAligner.MaximumSpeedData.AngulationMesial.ToString(CultureInfo.InvariantCulture);
                    mainWindow.MaxInclinationBucal.Text = mainWindow.ViewPort1.SelectedTooth.CurrentAligner.MaximumSpeedData.InclinationBuccal.ToString(CultureInfo.InvariantCulture);
                    mainWindow.MaxInclinationLingual.Text = mainWindow.ViewPort1.SelectedTooth.CurrentAligner.MaximumSpeedData.InclinationLingual.ToString(CultureInfo.InvariantCulture);
                    return;
                }
            }
            // Collapses the speed panel and unchecks its toggle button, so the two do not
            // disagree.
            mainWindow.SetToothSpeed.Visibility = System.Windows.Visibility.Collapsed;
            mainWindow.ChangeToothSpeedButton.IsChecked = false;
        }

        #endregion  Methods  

        #region  Public Properties  

        public List<ToothAxisData> TootAxisData { get; set; }

        public string LastSetupName { get; set; }

        #endregion  Public Properties  

        #region  Methods  

        public bool LoadRevisions()
        {
            // Returns true unconditionally without reading anything.
            return true;
        }

        #endregion  Methods  
    }
}
