/*
 * Represents a jig mesh in the 3D view that follows an associated bracket. It is colored crimson
 * and is shown only in the pre-treatment section when the jig menu option is checked. It is placed
 * using that bracket's latest transform. UpdateMyObject sets the bracket from the model file's
 * object id; otherwise MyBracket picks the nearest arch bracket lazily. An optional Scale resizes
 * the jig uniformly about the bracket's center, and the result is combined with the bracket
 * transform.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using GarroTor;
using GarroLix.Database;
using GarroLix.Tools;
using HelixToolkit.Wpf;

namespace DalreMex.Modeling
{
    public sealed class JigGalronexVisual3D : GalronexVisual3D, IJig
    {
        public JigGalronexVisual3D(int index, TheModel parentTheModel, GalronexViewPort galronexViewPort, Model3D content) : base(index, parentTheModel, galronexViewPort, content)
        {
            Paint();
        }

        public BracketGalronexVisual3D _myBracket;

        public override void UpdateMyObject(List<GalronexVisual3D> visuals = null)
        {
            base.UpdateMyObject();
            // Callers can pass a subset of visuals to search; otherwise the global list is used.
            IEnumerable<GalronexVisual3D> allVisuals = visuals ?? MainViewModel.AllVisuals;
            if (ParentTheModel.ALBFile?.MyObject != null)
            {
                // An id match replaces any cached bracket, including one chosen by distance; with
                // no match, the cached one is kept.
                var bracket = allVisuals.OfType<BracketGalronexVisual3D>().FirstOrDefault(p => p.ObjectId == ParentTheModel.ALBFile.MyObject);
                if (bracket != null)
                    _myBracket = bracket;
            }
        }


        public override bool ShouldBeOnScreen
        {
            get
            {
                // Both the "Show Jigs" menu item and the pre-treatment section are required before
                // the base visibility rules are consulted.
                if (!GalronexViewPort.GalronexContextMenu.GetMenuItem("Show Jigs").IsChecked || MainViewModel.ModelStatus.Section != ModelSections.PreTreatment)
                    return false;

                return base.ShouldBeOnScreen;
            }
        }

        public override Color Color => Colors.Crimson;

        public BracketGalronexVisual3D MyBracket
        {
            get
            {
                // The nearest-bracket search runs only while nothing is cached. A null result is
                // not cached, so the search repeats on later reads.
                if (_myBracket == null)
                {
                    var theBracket = ArchBrackets.FirstOrDefault();

                    if (theBracket != null)
                    {
                        double minDist = (theBracket.OriginalCenter.DistanceTo(OriginalCenter));
                        BracketGalronexVisual3D myNewBracket = theBracket;
                        foreach (var bracket in ArchBrackets)
                        {
                            // Strict less-than keeps the earliest bracket when distances are
                            // equal.
                            if (bracket.OriginalCenter.DistanceTo(OriginalCenter) < minDist)
                            {
                                minDist = (bracket.OriginalCenter.DistanceTo(OriginalCenter));
                                myNewBracket = bracket;
                            }
                        }
                        _myBracket = myNewBracket;
                    }
                    else
                        return null;
                }
                return _myBracket;
            }
        }

        public override Transform3D GetFinalTransform3D(Transform3D toothTransform = null)
        {

            Transform3D transform3D = Transform3D.Identity;
            if (MyBracket != null)
            {
                // Scaling needs both a bracket and a Scale value. Otherwise the jig takes the
                // bracket's transform alone, or identity when there is no bracket.
                if (Scale.HasValue)
                {
                    // Uniform scale about the bracket's center; a Scale of 1.1 enlarges the jig by
                    // 10% around that point.
                    transform3D = new ScaleTransform3D(new Vector3D(Scale.Value,Scale.Value,Scale.Value), MyBracket.Center);
                }
            }

            return Transform3DHelper.CombineTransform(MyBracket != null ? MyBracket.LastRevision : Transform3D.Identity, transform3D);
        }

        /// <summary>
        /// Null means no scaling.
        /// </summary>
        public double? Scale { get; set; }
    }
}
