/*
 * Tracks up to two ToothWidth measurements in a Helix viewport: "OverJet", which is always created
 * first, and "OverByte", which is created only after it. HighLightPoint picks the visual under the
 * mouse and makes the matching measurement current through FindTooth. UpdatePoint then moves that
 * measurement's point, or places it and saves. The shared state is the current measurement toothW,
 * the list measures and the selected flag. Save writes every start and end point to DataPath +
 * "OBOJ.txt". Load rebuilds the list from that file, but only while the list is still empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using System.Windows;
using System.IO;
using HelixToolkit.Wpf;

namespace DalreMex
{
    class SectioningMeasures
    {
        private HelixViewport3D ViewPort;
        private Point3D _StartPoint;
        /// <summary>
        /// Public gate: UpdatePoint creates the second ("OverByte") measurement only while this is
        /// true.
        /// </summary>
        public bool Point2;
        private Point _mousePoint;
        private Point3D _EndPoint;
        private bool _cntrl;
        /// <summary>
        /// Latest ToothSize of a measurement whose name contains "Byte"; _oJ below takes the size
        /// from every other measurement.
        /// </summary>
        private double _oB;
        private double _oJ;
        /// <summary>
        /// True while a highlight is active, so FindTooth does not highlight again until UnSelect
        /// clears it.
        /// </summary>
        private bool selected;
        private int count;

        public Point MousePoint { get { return _mousePoint; } set { _mousePoint = value; } }
        public Point3D StartPoint { get { return _StartPoint; } set { _StartPoint = value; } }
        public Point3D EndPoint { get { return _EndPoint; } set { _EndPoint = value; } }
        public string Name { get; set; }
        public bool CntrlPressed { get { return _cntrl; } set { _cntrl = value; } }
        public double OverByteMeassure { get { return _oB; }  }
        public double OverJetMeassure { get { return _oJ; }  }
        public string DataPath { get; set; }

        public SectioningMeasures(HelixViewport3D _viewPort)
        {
            ViewPort = _viewPort;
            measures = new List<ToothWidth>();
        }

        private List<ToothWidth> measures;
        /// <summary>
        /// Current measurement that UpdatePoint acts on; null when nothing is selected.
        /// </summary>
        private ToothWidth toothW;

        /// <summary>
        /// Makes the named measurement current, but calls HighLightMeasures only when no highlight
        /// is active.
        /// </summary>
        public void FindTooth(string name)
        {
            toothW = FindToothByName(name);
            if (toothW != null && !selected)
            {              
               selected = toothW.HighLightMeasures("null");
            }
        }
        /// <summary>
        /// move true redraws a point with DrawPoint. move false places it with DrawPoint2 and at
        /// once saves all measurements. After a redraw, the matching size field takes the new
        /// ToothSize.
        /// </summary>
        public void UpdatePoint(Point newPosition, bool move = true)
        {
            if (toothW != null)
            {
                if (!move)
                {
                    toothW.DrawPoint2(newPosition);
                    Save();
                }
                else
                {
                    toothW.DrawPoint(newPosition);
                }
                if (toothW.Name.Contains("Byte"))
                {
                    _oB = toothW.ToothSize;
                }
                else
                {
                    _oJ = toothW.ToothSize;
                }
            }

            // Load runs only when the list is empty. Example: first click with no saved file
            // creates "OverJet" at newPosition and returns, so "OverByte" cannot also be created
            // in the same call.
            if (!measures.Any() && !Load())
            {
                
                toothW = new ToothWidth(ViewPort, "OverJet") { FixedX = true };
                measures.Add(toothW);
                toothW.DrawPoint(newPosition);

                return;
            }
            // toothW is still the "OverJet" measurement after it is created, so this branch needs
            // HighLightPoint to have cleared toothW first, plus exactly one measurement and Point2
            // set.
            if (toothW == null && measures.Count() == 1 && Point2)
            {
                toothW = new ToothWidth(ViewPort, "OverByte") { FixedX = true };
                measures.Add(toothW);
                toothW.DrawPoint(newPosition);
            }           
        }
        /// <summary>
        /// A named visual whose name lacks "overjet"/"overbyte" (any case) changes nothing. A miss
        /// or an unnamed visual clears the current measurement and the highlight.
        /// </summary>
        public void HighLightPoint(Point p)
        {
            if (measures.Count>0)
            {
                var obj = ViewPort.FindNearestVisual(p);
                if (obj != null && AttachedProperties.GetName(obj) != null)
                {
                    var nodo = AttachedProperties.GetName(obj);
                    if (nodo.ToLower().Contains("overjet") || nodo.ToLower().Contains("overbyte")) FindTooth(nodo);
                }
                else
                {
                    toothW = null;
                    UnSelect();
                }
            }
        }

        /// <summary>
        /// Matches on the first 7 characters, so "OverJet…" and "OverByte…" names stay distinct.
        /// Substring throws if name is shorter than 7.
        /// </summary>
        private ToothWidth FindToothByName(string name)
        {
            string input = name.Substring(0, 7);
            if (measures.Count > 0) { return measures.Where(p => p.Name.StartsWith(input)).FirstOrDefault(); }
            return null;
        }

        public void setXCoord(double X)
        {
            foreach (var nM in measures)
            {
                nM.SetXCoord(X);
            }


        }

        /// <summary>
        /// If two measurements are of the same kind, the last one in the list sets the size field.
        /// </summary>
        public void Show(bool show)
        {
            foreach (var nM in measures)
            {
                nM.Show(show);

                if (nM.Name.Contains("Byte"))
                {
                    _oB = nM.ToothSize;
                }
                else
                {
                    _oJ = nM.ToothSize;
                }
            }
        }

        /// <summary>
        /// Lines look like "[SOverJet 1.5,2,3]" (S is the start point, E the end point). The
        /// invariant culture keeps '.' as the decimal mark, so commas only separate coordinates.
        /// Each save rewrites the whole file.
        /// </summary>
        private void Save()
        {
            List<string> data = new List<string>();
            foreach (var nM in measures)
            {
                data.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "[S{0} {1},{2},{3}]", nM.Name, nM.StartPoint.X, nM.StartPoint.Y, nM.StartPoint.Z));
                data.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "[E{0} {1},{2},{3}]", nM.Name, nM.EndPoint.X, nM.EndPoint.Y, nM.EndPoint.Z));
            }
            File.WriteAllLines(DataPath + "OBOJ.txt", data);
        }

        /// <summary>
        /// Returns false, adding nothing, when measurements already exist, the file is missing, or
        /// the count of recognised lines is not 2 or 4.
        /// </summary>
        public bool Load()
        {
            string line;
            int count = 0;
            if (measures.Count != 0 || !File.Exists(DataPath + "OBOJ.txt")) return false;
            var streamReader = new StreamReader(DataPath + "OBOJ.txt");
            ToothWidth oj = new ToothWidth(ViewPort, "OverJet") { FixedX = true };
            ToothWidth ob = new ToothWidth(ViewPort, "OverByte") { FixedX = true };
            while ((line = streamReader.ReadLine()) != null)
            {
                // Splits each line into its tag and coordinates; a line without a space or with
                // fewer than three coordinates throws here.
                string[] data = line.Split(' ');
                string[] points = data[1].TrimEnd(']').Split(',');
                var point = new Point3D { X = double.Parse(points[0], System.Globalization.CultureInfo.InvariantCulture), Y = double.Parse(points[1], System.Globalization.CultureInfo.InvariantCulture), Z = double.Parse(points[2], System.Globalization.CultureInfo.InvariantCulture) };
                string nm = data[0].TrimStart('[');

                // The name check ignores case, but the "S"/"E" prefix check after removing '[' is
                // case-sensitive.
                if (nm.ToLower().Contains("overbyte"))
                {
                    if (nm.StartsWith("S")) { ob.StartPoint = point; count++; }
                    else if (nm.StartsWith("E")) { ob.EndPoint = point; count++; }
                }
                else if (nm.ToLower().Contains("overjet"))
                {
                    if (nm.StartsWith("S")) { oj.StartPoint = point; count++; }
                    else if (nm.StartsWith("E")) { oj.EndPoint = point; count++; }
                }
            }
            streamReader.Close();
            // A count of 2 adds only the "OverJet" measurement; 4 adds both, "OverJet" first,
            // matching the order UpdatePoint creates them in.
            if (count == 2)
            {
                oj.SetEndPoint(ViewPort, oj.EndPoint);
                measures.Add(oj);
                return true;
            }
            if (count == 4)
            {
                oj.SetEndPoint(ViewPort, oj.EndPoint);
                ob.SetEndPoint(ViewPort, ob.EndPoint);
                measures.Add(oj);
                measures.Add(ob);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Sends "nada" to HighLightMeasures on each measurement, then clears selected so FindTooth
        /// can highlight again.
        /// </summary>
        public void UnSelect()
        {
            if (selected)
            {
                foreach (var nM in measures)
                {
                    nM.HighLightMeasures("nada");
                    count++;
                }
                selected = false;
            }
        }

    }
}
