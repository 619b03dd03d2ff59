/*
 * Mirrors an ArcadVisual3D as a separate model visual that follows the source's transforms and
 * forwards input to it. The constructor subscribes to the source's transform list, reset,
 * transform-update, hover and selection events. The transform is copied from the source, but only
 * when the copy is not inverted, or recomputed for the section index. Hover or selection of this
 * copy is re-raised on the viewport with the source visual as the target.
 */
using System;
using System.Windows.Media.Media3D;
using System.Collections.Specialized;
using DalreMex.Modifications;

namespace DalreMex.Modeling {
    class ReplicatedModelVisual3D : ModelVisual3D, IClickable {
        public int Section { get; set; }
        public Boolean Inverted { get; }
        public ArcadVisual3D ArcadVisual3D { get; set; }

        public ReplicatedModelVisual3D(ArcadVisual3D arcadVisual3D, int section, Boolean inverted) {
            ArcadVisual3D = arcadVisual3D;
            Section = section;
            Inverted = inverted;

            // The constructor assigns no Transform, so the copy keeps its default transform until
            // one of these events fires.
            ArcadVisual3D.RevisedTransformationList.CollectionChanged += RevisedTransformationList_CollectionChanged;
            ArcadVisual3D.TransformationsResseted += ArcadVisual3D_TransformationsResseted;

            ArcadVisual3D.ArcadViewPort.VisualHover += ArcadViewPort_VisualHover;
            ArcadVisual3D.ArcadViewPort.VisualSelected += ArcadViewPort_VisualSelected;
            ArcadVisual3D.TransformUpdated += ArcadVisual3D_TransformUpdated;
        }

        private void ArcadVisual3D_TransformUpdated(object sender, EventArgs e) {
            if ( !Inverted )
                Transform = ArcadVisual3D.Transform;
        }
        void ArcadViewPort_VisualSelected(object sender, VisualSelectedEventArgs e) {
            // Only events whose selected visual is this copy are forwarded, so copies do not react
            // to each other's hits.
            if ( Object.Equals(e.SelectedVisual, this) )
                ArcadVisual3D.ArcadViewPort.OnVisualSelected(ArcadVisual3D, e.MouseButtonEventArgs, e.Vector, e.Point, e.PositionIndex, e.Hit);

        }

        void ArcadViewPort_VisualHover(object sender, VisualSelectedEventArgs e) {
            if ( Object.Equals(e.SelectedVisual, this) )
                ArcadVisual3D.ArcadViewPort.OnVisualHover(ArcadVisual3D, e.MouseButtonEventArgs, e.Vector, e.Point, e.PositionIndex, e.Hit);
        }

        void ArcadVisual3D_TransformationsResseted(object sender, EventArgs e) {
            // After a reset the handler is subscribed again and run at once, so the transform is
            // recomputed without waiting for a list change. The handler ignores its arguments, so
            // passing null is accepted.
            ArcadVisual3D.RevisedTransformationList.CollectionChanged += RevisedTransformationList_CollectionChanged;
            this.RevisedTransformationList_CollectionChanged(sender, null);
        }

        void RevisedTransformationList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            // The section-based transform is applied whatever the value of Inverted, unlike the
            // TransformUpdated handler.
            Transform = ArcadVisual3D.SimulatedPreTreatmenTransform3D(Section);
        }

        public GalronexContextMenu ArcadContextMenu { get; private set; }
    }
}
