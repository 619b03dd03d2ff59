using System;
using System.Windows.Media.Media3D;
using System.Collections.Specialized;
using DalreMex.Modifications;

namespace DalreMex.Modeling {
    /// <summary>
    /// Draws a copy of an ArcadVisual3D for one section. Clicks and hovers on the copy are reported
    /// to the viewport as if they hit the source visual.
    /// </summary>
    class ReplicatedModelVisual3D : ModelVisual3D, IClickable {
        public int Section { get; set; }
        public Boolean Inverted { get; }
        public GalronexVisual3D GalronexVisual3D { get; set; }

        public ReplicatedModelVisual3D(GalronexVisual3D galronexVisual3D, int section, Boolean inverted) {
            GalronexVisual3D = galronexVisual3D;
            Section = section;
            Inverted = inverted;

            GalronexVisual3D.RevisedTransformationList.CollectionChanged += RevisedTransformationList_CollectionChanged;
            GalronexVisual3D.TransformationsResseted += GalronexVisual3D_TransformationsResseted;

            GalronexVisual3D.GalronexViewPort.VisualHover += GalronexViewPort_VisualHover;
            GalronexVisual3D.GalronexViewPort.VisualSelected += GalronexViewPort_VisualSelected;
            GalronexVisual3D.TransformUpdated += GalronexVisual3D_TransformUpdated;
        }

        private void GalronexVisual3D_TransformUpdated(object sender, EventArgs e) {
            // Inverted copies do not follow the source transform; they change only through the
            // section's simulated transform.
            if ( !Inverted )
                Transform = GalronexVisual3D.Transform;
        }
        void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e) {
            // Only events aimed at this copy are forwarded. The source visual is passed on so
            // handlers see the source, not the copy.
            if ( Object.Equals(e.SelectedVisual, this) )
                GalronexVisual3D.GalronexViewPort.OnVisualSelected(GalronexVisual3D, e.MouseButtonEventArgs, e.Vector, e.Point, e.PositionIndex, e.Hit);

        }

        void GalronexViewPort_VisualHover(object sender, VisualSelectedEventArgs e) {
            if ( Object.Equals(e.SelectedVisual, this) )
                GalronexVisual3D.GalronexViewPort.OnVisualHover(GalronexVisual3D, e.MouseButtonEventArgs, e.Vector, e.Point, e.PositionIndex, e.Hit);
        }

        void GalronexVisual3D_TransformationsResseted(object sender, EventArgs e) {
            GalronexVisual3D.RevisedTransformationList.CollectionChanged += RevisedTransformationList_CollectionChanged;
            // Null args are fine because the handler ignores them; this call recomputes the
            // transform right after a reset.
            this.RevisedTransformationList_CollectionChanged(sender, null);
        }

        void RevisedTransformationList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            // Any change to the list rebuilds the whole simulated transform for this section,
            // whatever items changed.
            Transform = GalronexVisual3D.SimulatedPreTreatmenTransform3D(Section);
        }

        public GalronexContextMenu GalronexContextMenu { get; private set; }
    }
}
