/*
 * Draws the tick labels of the sections sliders and picks a layout from the name of the templated
 * parent slider. For "SectionsSlider", OnRender steps through the range in units of 100 and builds
 * one label per section of the Arch arch. It stores each label and its draw point in the view
 * model's UpperAligners or LowerAligners dictionary, then passes each stored entry to DrawText,
 * which can thin the labels to every fifth. For "ViewOnlySectionsSlider", RenderViewOnlySlider
 * draws one label per unit directly. Any other parent uses the standard TickBar rendering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DalreMex.Modeling
{
    public class ArcadTickBar : TickBar
    {
        /// <summary>
        /// Compared only against "Upper" and "Lower"; in the sections layout any other value adds
        /// no entries and draws nothing.
        /// </summary>
        public string Arch { get; set; }

        protected override void OnRender(DrawingContext dc)
        {
            try
            {
                FrameworkElement element = new FrameworkElement();
                // The TickBar sits in a Grid inside the slider template, so the Grid's
                // TemplatedParent tells which slider is being drawn.
                Slider parentSlider = ((Grid)Parent).TemplatedParent as Slider;
                if (parentSlider?.Name == "SectionsSlider")
                {
                    var mainWindow = (MainWindow)Application.Current.MainWindow;
                    AlignerSectionKeys aligners = mainWindow.MainViewModel.Aligners;
                    double range = Maximum - Minimum;
                    int upperAlignerCount = 0;
                    int lowerAlignerCount = 0;
                    // The arch's display dictionary is rebuilt on every render, so the Add calls
                    // below never meet keys left over from the previous pass.
                    if (Arch == "Lower") mainWindow.MainViewModel.LowerAligners.Clear();
                    else mainWindow.MainViewModel.UpperAligners.Clear();

                    // Each section spans 100 slider units, so i is the section key used by the
                    // aligner maps; a range of 1000 gives keys 0, 100, ..., 1000.
                    for (int i = 0; i <= range; i += 100)
                    {
                        // The label is this arch's running count, read before the count is
                        // advanced further down, so the first section reads "0".
                        string localAligner = upperAlignerCount.ToString(CultureInfo.InvariantCulture);
                        if (Arch == "Lower")
                        {
                            localAligner = lowerAlignerCount.ToString(CultureInfo.InvariantCulture);
                        }

                        if (!mainWindow.ShowAlignerControls)
                        {
                            // Without aligner controls the label is the "PreTreatment" resource at
                            // key 0 and the "PostTreatment" resource at every other shown key.
                            localAligner = i == 0 ? mainWindow.FindResource("PreTreatment").ToString() : mainWindow.FindResource("PostTreatment").ToString();
                        }

                        FormattedText txt = new FormattedText(localAligner.ToString(CultureInfo.InvariantCulture),
                                                            CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                                            new Typeface("Verdana"), MainWindow.TickFontSize,
                                                            MainWindow.TickNormalForeground);

                        // A section gets an entry only if the arch map has its key, if it is key
                        // 0, or if mainWindow.Aligner is false; in that last case every step of
                        // 100 is shown.
                        if ((Arch == "Upper" && aligners.UpperArch.ContainsKey(i)) ||
                             (Arch == "Lower" && aligners.LowerArch.ContainsKey(i)) ||
                              i == 0 || !mainWindow.Aligner)
                        {
                            #region Bold difference changes/setups

                            // Setup sections are drawn bold in the accent brush; for the lower
                            // arch this also needs ShowAlignerControls, for the upper arch it does
                            // not.
                            if ((mainWindow.ShowAlignerControls && Arch == "Lower" && aligners.LowerArch.ContainsKey(i) && aligners.LowerArch[i].IsSetup) ||
                                (Arch == "Upper" && aligners.UpperArch.ContainsKey(i) && aligners.UpperArch[i].IsSetup))
                            {
                                txt = new FormattedText(localAligner.ToString(CultureInfo.InvariantCulture),
                                                          CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                                          new Typeface(new FontFamily("Verdana"), FontStyles.Normal,
                                                              FontWeights.Bold, FontStretches.Normal),
                                                          MainWindow.TickFontSize, MainWindow.TickAccentForeground);
                            }

                            if (i != 0)
                            {
                                // When Speed is zero or less, a section that is not a setup is
                                // skipped entirely, with no entry and no count change, and a setup
                                // section is shown as a bold "*".
                                if (Arch == "Upper" && mainWindow.ShowAlignerControls &&
                                    aligners.UpperArch.ContainsKey(i) &&
                                    aligners.UpperArch[i].Speed <= 0)
                                {
                                    if (!aligners.UpperArch[i].IsSetup) continue;
                                    txt = new FormattedText("*".ToString(CultureInfo.InvariantCulture),
                                        CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                        new Typeface(new FontFamily("Verdana"), FontStyles.Normal,
                                            FontWeights.Bold, FontStretches.Normal),
                                        MainWindow.TickFontSize, MainWindow.TickAccentForeground);
                                }

                                if (Arch == "Lower" && mainWindow.ShowAlignerControls &&
                                    aligners.LowerArch.ContainsKey(i) &&
                                    aligners.LowerArch[i].Speed <= 0)
                                {
                                    if (!aligners.LowerArch[i].IsSetup) continue;
                                    txt = new FormattedText("*".ToString(CultureInfo.InvariantCulture),
                                        CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                        new Typeface(new FontFamily("Verdana"), FontStyles.Normal,
                                            FontWeights.Bold, FontStretches.Normal),
                                        MainWindow.TickFontSize, MainWindow.TickAccentForeground);
                                }
                            }

                            #endregion

                            double posX;
                            //0th position
                            if (Minimum == i)
                            {
                                // The first tick's label is pinned at x = 3 rather than centred on
                                // the tick.
                                posX = 3;
                            }
                            else
                            {
                                // Each section gets an equal share of the width less 13, and the
                                // label is centred on its tick; with ActualWidth 413 and range
                                // 1000 the share is 400 / 10 = 40, so key 300 lands at 120 -
                                // txt.Width / 2 + 6.
                                posX = (ActualWidth - 13) / (range / 100) * (i / 100) - txt.Width / 2 + 6;
                            }

                            //bottom
                            double posY = 0;
                            if (Arch == "Upper")
                            {
                                // Upper labels are drawn 8 above the bar and lower labels at 0.
                                posY = -8;
                            }

                            if (Arch == "Upper")
                            {
                                // Only key 0 and sections with positive Speed advance the count,
                                // so a "*" section does not use up a number: keys 0, 100, 200
                                // (Speed 0, setup) and 300 read "0", "1", "*", "2".
                                if (i == 0 || (aligners.UpperArch.ContainsKey(i) && aligners.UpperArch[i].Speed > 0)) upperAlignerCount += 1; 
                                mainWindow.MainViewModel.UpperAligners.Add(i, new AlignerDisplay { FormattedText = txt, DrawPoint = new Point(posX, posY) });
                            }
                            if (Arch == "Lower")
                            {
                                if (i == 0 || (aligners.LowerArch.ContainsKey(i) && aligners.LowerArch[i].Speed > 0)) lowerAlignerCount++;
                                mainWindow.MainViewModel.LowerAligners.Add(i, new AlignerDisplay { FormattedText = txt, DrawPoint = new Point(posX, posY) });
                            }
                        }
                    }

                    // Thinning is switched on when either arch's dictionary holds more than 25
                    // entries; the other arch's dictionary holds whatever its own last render left
                    // there.
                    bool moveToFives = false;
                    if (mainWindow.MainViewModel.UpperAligners.Count > 25 || mainWindow.MainViewModel.LowerAligners.Count > 25)
                        moveToFives = true;


                    if (Arch == "Upper")
                    {
                        // Drawing walks keys up to the arch map's Count times 100 rather than the
                        // slider range, and draws only the keys that received an entry above.
                        for (int i = 0; i < aligners.UpperArch.Count * 100; i += 100)
                        {
                            if (mainWindow.MainViewModel.UpperAligners.ContainsKey(i))
                                DrawText(dc, aligners, i, mainWindow.MainViewModel.UpperAligners[i], moveToFives);
                        }
                    }

                    if (Arch == "Lower")
                    {
                        for (int i = 0; i < aligners.LowerArch.Count * 100; i += 100)
                        {
                            if (mainWindow.MainViewModel.LowerAligners.ContainsKey(i))
                                DrawText(dc, aligners, i, mainWindow.MainViewModel.LowerAligners[i], moveToFives);
                        }
                    }
                }
                else if (parentSlider?.Name == "ViewOnlySectionsSlider")
                {
                    // The view-only slider labels every unit, not every 100, and draws straight to
                    // the context without the view model dictionaries.
                    RenderViewOnlySlider(dc);
                }
                else
                {
                    base.OnRender(dc);
                }
               
            }
            catch (Exception)
            {
  
            }

        }

        /// <summary>
        /// Labels every slider unit for this arch from the main window's view-only aligner lists,
        /// adds trailing "P" or "B" marks and underlines stages tied to a bite jump.
        /// </summary>
        private void RenderViewOnlySlider(DrawingContext dc)
        {
            var mainWindow = (MainWindow)Application.Current.MainWindow;
            ViewOnlyAligners aligners = mainWindow.GetViewOnlyBar();
            double range = Maximum - Minimum;

            bool above59 = false;

            //is this a BJ case?
            List<ToothArcadVisual3D> visuals = 
                mainWindow.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>()
                .ToList();

            // The first tooth visual's last aligner sets above59 for both arches; when above59 is
            // set, jumpCase stays -1 and only the final unit is underlined.
            var firstModel = visuals.FirstOrDefault();

            if (firstModel.Aligners.Last().EndBiteJumpStage)
            {
                above59 = true;
            }

            int jumpCase = -1;
            if (!above59)
            {
                if (Arch == "Upper")
                {
                    var upperM3D =
                        visuals.Where(p => p.ParentTheModel.Arch == GarroLix.Tools.Arches.Upper).First().Aligners
                            .Last().GumTransformation;
                    var upperM3DZero =
                        visuals.Where(p => p.ParentTheModel.Arch == GarroLix.Tools.Arches.Upper).First().Aligners
                            .First().GumTransformation;

                    // jumpCase is set when this arch's last GumTransformation differs from its
                    // first and is not the identity; the index comes from the first visual's last
                    // aligner, whichever arch that visual belongs to.
                    if (upperM3D != upperM3DZero && !upperM3D.IsIdentity)
                    {
                        jumpCase = firstModel.Aligners.Last().StartBiteJumpAligner;
                    }
                }

                if (Arch == "Lower")
                {
                    var lowerM3D =
                        visuals.Where(p => p.ParentTheModel.Arch == GarroLix.Tools.Arches.Lower).First().Aligners
                            .Last().GumTransformation;
                    var lowerM3DZero =
                        visuals.Where(p => p.ParentTheModel.Arch == GarroLix.Tools.Arches.Lower).First().Aligners
                            .First().GumTransformation;

                    if (lowerM3D != lowerM3DZero && !lowerM3D.IsIdentity)
                    {
                        jumpCase = firstModel.Aligners.Last().StartBiteJumpAligner;
                    }
                }
            }

            // i runs over every unit, so each label is the stage number itself; range 20 gives
            // labels 0 to 20.
            for (int i = 0; i <= range; i += 1)
            {
                FormattedText txt = new FormattedText(i.ToString(CultureInfo.InvariantCulture),
                    CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Verdana"), FontStyles.Normal,
                        FontWeights.Bold, FontStretches.Normal),
                    MainWindow.TickFontSize, MainWindow.TickAccentForeground);


  
                // Past the arch's highest aligner index, only trailing marks are drawn. An orange
                // "P" goes on every later unit when App.EvenAligners is set and the arch has more
                // than one aligner. A dark magenta "B" goes on the last unit when above59 is set.
                // Otherwise the method returns, ending the whole loop, so "B" is reached only when
                // the last unit is the first one past the maximum.
                if (Arch == "Upper" && i > aligners.UpperAligners.Max())
                {
                    if (App.EvenAligners && aligners.UpperAligners.Count > 1)
                    {
                        txt = new FormattedText("P",
                            CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                            new Typeface(new FontFamily("Verdana"), FontStyles.Normal,
                                FontWeights.Bold, FontStretches.Normal),
                            MainWindow.TickFontSize, new SolidColorBrush(Colors.Orange));
                    }
                    else if (i == range && above59)
                    {
                        txt = new FormattedText("B",
                            CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                            new Typeface(new FontFamily("Verdana"), FontStyles.Normal,
                                FontWeights.Bold, FontStretches.Normal),
                            MainWindow.TickFontSize, new SolidColorBrush(Colors.DarkMagenta));
                    }
                    else
                    {
                        return;
                    }
                }

                // Same rules for the lower arch, tested against LowerAligners.
                if (Arch == "Lower" && i >
                    aligners.LowerAligners.Max())
                {
                    if (App.EvenAligners && aligners.LowerAligners.Count > 1)
                    {
                        txt = new FormattedText("P",
                            CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                            new Typeface(new FontFamily("Verdana"), FontStyles.Normal,
                                FontWeights.Bold, FontStretches.Normal),
                            MainWindow.TickFontSize, new SolidColorBrush(Colors.Orange));
                    }
                    else if (i == range && above59)
                    {
                        txt = new FormattedText("B",
                            CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                            new Typeface(new FontFamily("Verdana"), FontStyles.Normal,
                                FontWeights.Bold, FontStretches.Normal),
                            MainWindow.TickFontSize, new SolidColorBrush(Colors.DarkMagenta));
                    }
                    else
                    {
                        return;
                    }
                }

                // When MaxAligners is 25 or more, numbered labels off multiples of five are
                // skipped except the arch's own highest index; for Upper with maximum 23, the
                // labels left are 0, 5, 10, 15, 20 and 23.
                if (aligners.MaxAligners >= 25 && (txt.Text != "P" && txt.Text != "B") && i % 5 != 0)
                {
                    if (!((Arch != "Lower" || i == aligners.LowerAligners.Max()) && (Arch != "Upper" || i == aligners.UpperAligners.Max())))
                    {
                        continue;
                    }
                }

                double posX;
                if (Minimum == i)
                {
                    posX = 3;
                }
                else
                {
                    // Units are spread evenly over ActualWidth minus 13; with ActualWidth 213 and
                    // range 20 each unit is 10 wide, so label 7 is centred on x = 70 + 6.
                    posX = (ActualWidth - 13) / range * i - txt.Width / 2 + 6;
                }

                // Lower labels sit 4 below the top and upper labels 8 above it.
                double posY = 4;
                if (Arch == "Upper")
                {
                    posY = -8;
                }

                dc.DrawText(txt, new Point(posX, posY));

                //underline bite jump stages
                double lineY = txt.Height + 9;
                // The underline goes txt.Height + 9 below lower labels and at -11 for upper
                // labels.
                if (Arch == "Upper")
                {
                    lineY = -11;
                }

                // The "B" unit is underlined when above59 is set; otherwise, when a jump was found
                // for this arch, every unit after jumpCase is underlined.
                if (above59 && i == range)
                {
                    dc.DrawLine(new Pen(new SolidColorBrush(Colors.DarkMagenta), 1),
                        new Point(posX, lineY), new Point(posX + txt.Width, lineY));
                }
                else if (!above59 && jumpCase > -1 && i > jumpCase)
                {
                    dc.DrawLine(new Pen(new SolidColorBrush(Colors.DarkMagenta), 1),
                        new Point(posX, lineY), new Point(posX + txt.Width, lineY));
                }
            }

        }

        /// <summary>
        /// Draws one stored label and applies the every-fifth thinning when infive is true. The
        /// text is parsed as an integer; "*" and resource labels fail to parse, which leaves align
        /// at 0, so they pass as multiples of five and are always drawn.
        /// </summary>
        private void DrawText(DrawingContext dc, AlignerSectionKeys aligners, int section,
            AlignerDisplay item, bool infive)
        {
            var mainWindow = (MainWindow)Application.Current.MainWindow;
            int align;
            int.TryParse(item.FormattedText.Text, out align);
            int oddOrEvenAlign = align % 5;
            if (infive && oddOrEvenAlign == 0)
            {
                dc.DrawText(item.FormattedText, item.DrawPoint);
                return;
            }

            if (!infive)
            {
                dc.DrawText(item.FormattedText, item.DrawPoint);
                return;
            }

            // Setup sections are always drawn; the arch map indexer needs section to be one of its
            // keys.
            if (Arch == "Upper" && aligners.UpperArch[section].IsSetup)
            {
                dc.DrawText(item.FormattedText, item.DrawPoint);
                return;
            }

            if (Arch == "Lower" && aligners.LowerArch[section].IsSetup)
            {
                dc.DrawText(item.FormattedText, item.DrawPoint);
                return;
            }

            // A remaining label is drawn only if it is the last numbered label before the next "*"
            // after it. With "11" at 1200, "12" at 1300 and "*" at 1400, "12" is drawn and "11" is
            // not. When no "*" follows, nothing is drawn.
            if (Arch == "Lower")
            {
                var nonSetups = mainWindow.MainViewModel.LowerAligners.Where(p => p.Key > section).Where(p => p.Value.FormattedText.Text == "*")
                        .OrderBy(p => p.Key).FirstOrDefault();

                if (nonSetups.Value != null)
                    //draw if next non setup is before next aligner point
                    if (mainWindow.MainViewModel.LowerAligners.Where(p => p.Value.FormattedText.Text != "*" && p.Key < nonSetups.Key).Last().Value.FormattedText.Text == align.ToString())
                        dc.DrawText(item.FormattedText, item.DrawPoint);
            }
            else if (Arch == "Upper")
            {
                var nonSetups = mainWindow.MainViewModel.UpperAligners.Where(p => p.Key > section).Where(p => p.Value.FormattedText.Text == "*")
                        .OrderBy(p => p.Key).FirstOrDefault();

                if (nonSetups.Value != null)
                    //draw if next non setup is before next aligner point
                    if (mainWindow.MainViewModel.UpperAligners.Where(p => p.Value.FormattedText.Text != "*" && p.Key < nonSetups.Key).Last().Value.FormattedText.Text == align.ToString())
                        dc.DrawText(item.FormattedText, item.DrawPoint);
            }
        }
    }

    /// <summary>
    /// Carries a new value for one axis; BracketMeasurementArrow's handler uses NewNumber as the
    /// new Z height of its tube and does not read Axis.
    /// </summary>
    public class BoxBarUpdatedEventArgs : EventArgs
    {
        public Axis Axis { get; set; }
        public double NewNumber { get; set; }
    }
}
