/*
 * Builds width measures from the 3D tooth visuals in the main window's view model and computes the
 * same arch sums, ratios and discrepancies as BoltonAnalysis with LINQ. Width is the X size of
 * each tooth's bounding box. PopulateTeethMeasures must run first, because until then both lists
 * are null and any sum method throws. The class also opens a DrawSpacesCurve window for either jaw
 * using the window's case id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalreMex.Modeling;
namespace DalreMex
{
    public class BoltonReport
    {
        private readonly MainWindow _window;

        public BoltonReport(MainWindow w)
        {
            _window = w;
        }

        private List<ToothMeasures> _upperTeethMeasures;
        private List<ToothMeasures> _lowerTeethMeasures;

        private JawMeasures _upperJawMeasures;
        private JawMeasures _lowerJawMeasures;

        public void PopulateTeethMeasures()
        {
            // Takes a snapshot of the visuals at call time, so later changes to the model need
            // another call.
            var all = (from p in _window.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>() select new ToothMeasures { Box = p.ToothBox, Name = p.ToothId }).ToList();
            // The split is by the first letter of the tooth id only. Ids starting with neither "U"
            // nor "L" are dropped from both lists.
            _upperTeethMeasures = all.Where(p => p.Name.StartsWith("U")).ToList();
            _lowerTeethMeasures = all.Where(p => p.Name.StartsWith("L")).ToList();
        }

        public double GetAnteriorMaxillary()
        {
            // A tooth with no box counts as 0 width through Width ?? 0.
            return _upperTeethMeasures.Where(p => p.ToothNumber < 4).Sum(p => p.Width ?? 0);
        }

        public double GetAnteriorMandibular()
        {
            return _lowerTeethMeasures.Where(p => p.ToothNumber < 4).Sum(p => p.Width ?? 0);
        }

        public double GetMaxillaryFullArch()
        {
            return _upperTeethMeasures.Sum(p => p.Width ?? 0);
        }

        public double GetMandibullarFullArch()
        {
            return _lowerTeethMeasures.Sum(p => p.Width ?? 0);
        }

        public double GetAnteriorToothRatio()
        {
            return (GetAnteriorMandibular() / GetAnteriorMaxillary()) * 100;
        }

        public double GetOverallRatio()
        {
            // An empty or zero-width upper list makes the divisor 0, so the ratio becomes Infinity
            // or NaN.
            return (GetMandibullarFullArch() / GetMaxillaryFullArch()) * 100;
        }

        public double GetTotalDiscrepancy()
        {
            double totalDiscrepancy;
            if (GetOverallRatio() < 91.3)
            {
                totalDiscrepancy = GetMaxillaryFullArch() - (GetMandibullarFullArch() * 100) / 91.3;
            }
            else
            {
                // Upper 100 and lower 95 give 95 - 91.3 = 3.7. A NaN ratio also lands here,
                // because NaN < 91.3 is false.
                totalDiscrepancy = GetMandibullarFullArch() - (GetMaxillaryFullArch() * 91.3) / 100;
            }
            return totalDiscrepancy;
        }

        public double GetAnteriorDiscrepancy()
        {
            double anteriorDiscrepancy;
            // At or above 77.2 the result is lower minus 77.2% of upper; otherwise upper minus
            // lower divided by 0.772.
            if (GetAnteriorToothRatio() < 77.2)
            {
                anteriorDiscrepancy = GetAnteriorMaxillary() - (GetAnteriorMandibular() * 100) / 77.2;
            }
            else
            {
                anteriorDiscrepancy = GetAnteriorMandibular() - (GetAnteriorMaxillary() * 77.2) / 100;
            }

            return anteriorDiscrepancy;
        }

        public double GetMaxillar5_2_5()
        {
            return _upperTeethMeasures.Where(p => p.ToothNumber <= 6).Sum(p => p.Width ?? 0);
        }

        public double GetMandible5_2_5()
        {
            return _lowerTeethMeasures.Where(p => p.ToothNumber <= 6).Sum(p => p.Width ?? 0);
        }

        public void DrawUpperCurve()
        {
            DrawCurve(DrawSpacesCurve.Jaws.UpperJaw);
        }

        public void DrawLowerCurve()
        {
            DrawCurve(DrawSpacesCurve.Jaws.LowerJaw);
        }

        /// <summary>
        /// Only the jaw argument differs between the two branches. Any exception from building or
        /// showing the window is caught and ignored, so nothing appears and nothing is reported.
        /// </summary>
        private void DrawCurve(DrawSpacesCurve.Jaws p)
        {
            try
            {
                var a = p == DrawSpacesCurve.Jaws.UpperJaw
                    ? new DrawSpacesCurve(_window, DrawSpacesCurve.Jaws.UpperJaw, _window.caseid)
                    : new DrawSpacesCurve(_window, DrawSpacesCurve.Jaws.LowerJaw, _window.caseid);
                a.Show();
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Pairs a tooth id with its optional bounding box. The upper or lower arch is told by the id's
    /// first letter, and the position by the rest after two characters.
    /// </summary>
    class ToothMeasures
    {
        public System.Windows.Media.Media3D.Rect3D? Box { get; set; }
        /// <summary>
        /// Width is null when Box is null.
        /// </summary>
        public double? Width => Box?.SizeX;
        public string Name { get; set; }
        /// <summary>
        /// A blank name maps to 9999, which fails the &lt; 4 and &lt;= 6 filters, so such teeth
        /// count only in the full-arch sums. Otherwise, for example, "UL5" parses to 5.
        /// </summary>
        public int ToothNumber => string.IsNullOrWhiteSpace(Name) ? 9999 : int.Parse(Name.Substring(2));
    }
}
