/*
 * Builds on-screen measurement markers for four tooth pairs and defines plain data types for event
 * arguments, saved arch-wire state and attachments. TeethMeasurementVisuals looks up the visuals
 * with ids UR3/UL3, LR3/LL3, UR6/UL6 and LR6/LL6 in MainViewModel.AllVisuals. For each pair that
 * is fully present, it places a small sphere marker on each tooth at its extreme vertex along
 * world Y. It then joins the two markers with a blue arrow attached to the base of that arch.
 * BuildVisuals must run before Show, because Show only displays whatever BuildVisuals assigned and
 * skips pairs that were never built.
 */
using DalreMex.Aligners;
using DalreMex.Extensions;
using TorviLio;
using HelixToolkit.Wpf;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex.Modifications;
using DalreMex.Modeling;
using DalreMex.Pathway;

namespace DalreMex
{
    /// <summary>
    /// Event payload pairing an on/off flag with a numeric value for the same mode.
    /// </summary>
    public class InvisibleModeEventArgs : EventArgs
    {
        public bool InvisibleMode { get; set; }
        public double InvisibleModeValue { get; set; }
    }

    /// <summary>
    /// Only the DataMember properties below take part in data-contract serialization; the
    /// manipulator point lists and plane matrix round-trip together with who saved them and when.
    /// </summary>
    [DataContract]
    public class ArchWireData
    {
        [DataMember]
        public IEnumerable<Point3D> LeftManipulators { get; set; }
        [DataMember]
        public IEnumerable<Point3D> RightManipulators { get; set; }
        [DataMember]
        public Matrix3D PlaneTransform { get; set; }
        [DataMember]
        public string UserName { get; set; }
        [DataMember]
        public DateTime SavedDate { get; set; }
    }

    public class AttachmentModel
    {
        public Matrix3D Transform { get; set; }
        public String File { get; set; }
        public int StartStage { get; set; }
        /// <summary>
        /// Nullable, so an attachment can have a start stage with no end stage set.
        /// </summary>
        public int? EndStage { get; set; }
        public double Penetration { get; set; }
        public Bracket BracketPoints { get; set; }
        public bool IsLingual { get; set; }
        public bool IsPrecisionCut { get; set; }
        public bool FreeMode { get; set; }
        public bool Inverted { get; set; }

    }

    class AttachmentOption
    {
        public string stlFile { get; set; }
        public double offsetX { get; set; }
        public double offsetY { get; set; }
        public double rotation { get; set; }
    }

    /// <summary>
    /// Holds the marker and arrow visuals for canine-to-canine and molar-to-molar widths on each
    /// arch; any property stays null when its tooth pair was not found.
    /// </summary>
    public class TeethMeasurementVisuals
    {
        #region Properties
        public ToothMeasurementMarkerVsiVisual URCanineVsi { get; set; }
        public ToothMeasurementMarkerVsiVisual ULCanineVsi { get; set; }
        public ToothMeasurementArrowVsiVisual UpperCanineArrowVisual { get; set; }

        public ToothMeasurementMarkerVsiVisual LRCanineVsi { get; set; }
        public ToothMeasurementMarkerVsiVisual LLCanineVsi { get; set; }
        public ToothMeasurementArrowVsiVisual LowerCanineArrowVisual { get; set; }

        public ToothMeasurementMarkerVsiVisual URMolarVsi { get; set; }
        public ToothMeasurementMarkerVsiVisual ULMolarVsi { get; set; }
        public ToothMeasurementArrowVsiVisual UpperMolarArrowVisual { get; set; }

        public ToothMeasurementMarkerVsiVisual LRMolarVsi { get; set; }
        public ToothMeasurementMarkerVsiVisual LLMolarVsi { get; set; }
        public ToothMeasurementArrowVsiVisual LowerMolarArrowVisual { get; set; }

        public MainViewModel MainViewModel { get; }
        #endregion
        public TeethMeasurementVisuals(MainViewModel mainViewModel)
        {
            this.MainViewModel = mainViewModel;
        }
        #region Methods
        /// <summary>
        /// Each pair is handled independently: a pair is built only when both teeth are found, and
        /// a missing tooth leaves that pair's three properties untouched. The arrow is created
        /// after both markers exist, then assigned back to each marker so either end can reach it.
        /// </summary>
        internal void BuildVisuals()
        {
            // FirstOrDefault yields null when no tooth visual has this id, which the check below
            // relies on.
            var ur3T = MainViewModel.AllVisuals.OfType<DalreMex.Modeling.ToothGalronexVisual3D>().Where(p => p.ToothId == "UR3").FirstOrDefault();
            var ul3T = MainViewModel.AllVisuals.OfType<DalreMex.Modeling.ToothGalronexVisual3D>().Where(p => p.ToothId == "UL3").FirstOrDefault();
            if (ur3T != null && ul3T != null)
            {
                URCanineVsi = BuildMeasurementMarkPoint(ur3T, ToothArea.IncisalEdge);
                ULCanineVsi = BuildMeasurementMarkPoint(ul3T, ToothArea.IncisalEdge);
                UpperCanineArrowVisual = BuildArrowBetweenTeeth(URCanineVsi, ULCanineVsi, MeasurementType.CanineToCanine, GarroLix.Tools.Arches.Upper);
                URCanineVsi.ArrowVisual = UpperCanineArrowVisual;
                ULCanineVsi.ArrowVisual = UpperCanineArrowVisual;
            }

            var lr3T = MainViewModel.AllVisuals.OfType<DalreMex.Modeling.ToothGalronexVisual3D>().Where(p => p.ToothId == "LR3").FirstOrDefault();
            var ll3T = MainViewModel.AllVisuals.OfType<DalreMex.Modeling.ToothGalronexVisual3D>().Where(p => p.ToothId == "LL3").FirstOrDefault();
            if (lr3T != null && ll3T != null)
            {
                LRCanineVsi = BuildMeasurementMarkPoint(lr3T, ToothArea.IncisalEdge);
                LLCanineVsi = BuildMeasurementMarkPoint(ll3T, ToothArea.IncisalEdge);
                LowerCanineArrowVisual = BuildArrowBetweenTeeth(LRCanineVsi, LLCanineVsi, MeasurementType.CanineToCanine, GarroLix.Tools.Arches.Lower);
                LRCanineVsi.ArrowVisual = LowerCanineArrowVisual;
                LLCanineVsi.ArrowVisual = LowerCanineArrowVisual;
            }

            var ur6T = MainViewModel.AllVisuals.OfType<DalreMex.Modeling.ToothGalronexVisual3D>().Where(p => p.ToothId == "UR6").FirstOrDefault();
            var ul6T = MainViewModel.AllVisuals.OfType<DalreMex.Modeling.ToothGalronexVisual3D>().Where(p => p.ToothId == "UL6").FirstOrDefault();
            if (ur6T != null && ul6T != null)
            {
                // Molars use the same IncisalEdge rule as canines, so the marker lands on the
                // extreme-Y vertex of the molar.
                URMolarVsi = BuildMeasurementMarkPoint(ur6T, ToothArea.IncisalEdge);
                ULMolarVsi = BuildMeasurementMarkPoint(ul6T, ToothArea.IncisalEdge);
                UpperMolarArrowVisual = BuildArrowBetweenTeeth(URMolarVsi, ULMolarVsi, MeasurementType.MolarToMolar, GarroLix.Tools.Arches.Upper);
                URMolarVsi.ArrowVisual = UpperMolarArrowVisual;
                ULMolarVsi.ArrowVisual = UpperMolarArrowVisual;
            }

            var lr6T = MainViewModel.AllVisuals.OfType<DalreMex.Modeling.ToothGalronexVisual3D>().Where(p => p.ToothId == "LR6").FirstOrDefault();
            var ll6T = MainViewModel.AllVisuals.OfType<DalreMex.Modeling.ToothGalronexVisual3D>().Where(p => p.ToothId == "LL6").FirstOrDefault();
            if (lr6T != null && ll6T != null)
            {
                LRMolarVsi = BuildMeasurementMarkPoint(lr6T, ToothArea.IncisalEdge);
                LLMolarVsi = BuildMeasurementMarkPoint(ll6T, ToothArea.IncisalEdge);
                LowerMolarArrowVisual = BuildArrowBetweenTeeth(LRMolarVsi, LLMolarVsi, MeasurementType.MolarToMolar, GarroLix.Tools.Arches.Lower);
                LRMolarVsi.ArrowVisual = LowerMolarArrowVisual;
                LLMolarVsi.ArrowVisual = LowerMolarArrowVisual;
            }


        }

        /// <summary>
        /// Fetches the first base whose model is on the given arch; First throws
        /// InvalidOperationException if none exists. The MeasurementType argument is not read in
        /// this body.
        /// </summary>
        private ToothMeasurementArrowVsiVisual BuildArrowBetweenTeeth(ToothMeasurementMarkerVsiVisual tooth1, ToothMeasurementMarkerVsiVisual tooth2, MeasurementType canineToCanine, GarroLix.Tools.Arches arch)
        {
            var parentBase = MainViewModel.Bases.First(p => p.ParentTheModel.Arch == arch);
            // PointA and PointB are set in the initializer, so both markers are in place before
            // UpdateArrow runs.
            var aVsi = new ToothMeasurementArrowVsiVisual(parentBase, MainViewModel.mainWindow.ViewPort1, parentBase.MyContainer, null)
            {
                Color = Colors.Blue,
                PointA = tooth1,
                PointB = tooth2
            };
            aVsi.UpdateArrow();
            aVsi.Show();
            return aVsi;
        }

        /// <summary>
        /// Returns a marker at the origin unless toothArea is IncisalEdge, since point3d keeps its
        /// default (0,0,0) otherwise.
        /// </summary>
        private ToothMeasurementMarkerVsiVisual BuildMeasurementMarkPoint(DalreMex.Modeling.ToothGalronexVisual3D tooth, ToothArea toothArea)
        {
            Point3D point3d = new Point3D();
            // The else binds to the inner arch test. Vertices are moved to world space so Y is
            // compared in the scene's frame: upper teeth take the lowest Y and lower teeth the
            // highest. For world Y values 3.2, -1.5 and 0.4, an upper tooth picks the -1.5 vertex
            // and a lower tooth picks 3.2. The chosen point is mapped back through the inverse
            // transform into the tooth's local space. An empty Positions collection makes First
            // throw.
            if (toothArea == ToothArea.IncisalEdge)
                if (tooth.ParentTheModel.Arch == GarroLix.Tools.Arches.Upper)
                    point3d = tooth.Transform.Inverse.Transform(tooth.Geometry.Positions.Select(p => tooth.Transform.Transform(p)).OrderBy(p => p.Y).First());
                    
                else
                    point3d = tooth.Transform.Inverse.Transform(tooth.Geometry.Positions.Select(p => tooth.Transform.Transform(p)).OrderByDescending(p => p.Y).First());


            MeshBuilder mV = new HelixToolkit.Wpf.MeshBuilder();
            // Sphere of radius 0.5 in local coordinates, tessellated into 20 by 10 divisions.
            mV.AddEllipsoid(point3d, 0.5, 0.5, 0.5, 20, 10);
            var ModelVisual = mV.ToModelVisual3D(Materials.Blue);

            // The marker is tied to the base of the tooth's arch, while its geometry goes into the
            // tooth's own container. MyTooth is set in the initializer so UpdateTransform sees it.
            var vsi = new ToothMeasurementMarkerVsiVisual(MainViewModel.Bases.First(p => p.ParentTheModel.Arch == tooth.ParentTheModel.Arch), MainViewModel.mainWindow.ViewPort1, tooth.MyContainer, ModelVisual.GetGeometryModel3D())
            {
                MyTooth = tooth,
                Color = Colors.Blue,
            };
            vsi.UpdateTransform();
            vsi.Show();
            return vsi;
        }

        /// <summary>
        /// Null checks are needed because BuildVisuals leaves a pair unset when either tooth is
        /// missing, or when it has not been called yet.
        /// </summary>
        internal void Show()
        {
            if (this.URCanineVsi != null) this.URCanineVsi.Show();
            if (this.ULCanineVsi != null) this.ULCanineVsi.Show();
            if (this.UpperCanineArrowVisual != null) this.UpperCanineArrowVisual.Show();

            if (this.LRCanineVsi != null) this.LRCanineVsi.Show();
            if (this.LLCanineVsi != null) this.LLCanineVsi.Show();
            if (this.LowerCanineArrowVisual != null) this.LowerCanineArrowVisual.Show();

            if (this.URMolarVsi != null) this.URMolarVsi.Show();
            if (this.ULMolarVsi != null) this.ULMolarVsi.Show();
            if (this.UpperMolarArrowVisual != null) this.UpperMolarArrowVisual.Show();

            if (this.LRMolarVsi != null) this.LRMolarVsi.Show();
            if (this.LLMolarVsi != null) this.LLMolarVsi.Show();
            if (this.LowerMolarArrowVisual != null) this.LowerMolarArrowVisual.Show();

        }
        #endregion
    }

}
