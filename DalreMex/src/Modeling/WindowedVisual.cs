/*
 * Keeps a cloned copy of a model visual that follows the source's transform. The constructor
 * resolves the source through its Model property, sets it as the clone's Source, and subscribes
 * the update event that fits the source kind. These are bracket transformation-list changes and
 * resets, tooth-box updates, attachment revision transforms, or the general revision event for
 * everything else. Each handler copies the source's current transform onto the copy. The general
 * handler, which expects a tooth, also realigns attachment copies in the same cutting-plane group
 * and updates overbite and overjet.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using GarroLix.Base;
using GarroLix.Tools;
using DalreMex.Aligners;
using HelixToolkit.Wpf;

namespace DalreMex.Modeling
{
    public class WindowedVisual : ClonedVisual3D, IDisposable
    {
        /// <summary>
        /// Holds the resolved model (the argument's Model), not the object passed to the
        /// constructor.
        /// </summary>
        public IMirrorable ArcadVisual3D { get; set; }

        private List<string> _ignoredNames;

        /// <summary>Names (AttachedProperties) of the source's child visuals this copy leaves out, e.g. the texts one view hides.</summary>
        public List<string> IgnoredNames
        {
            get { return _ignoredNames; }
            // Children are removed only on set and only when they match. Names later dropped from
            // the list do not bring copies back, and a null list removes nothing. The ToList
            // snapshot lets children be removed while filtering.
            set
            {
                _ignoredNames = value;
                foreach (var child in Children.OfType<ClonedVisual3D>().Where(c => c.Source != null && value != null && value.Contains(AttachedProperties.GetName(c.Source))).ToList())
                    Children.Remove(child);
            }
        }

        public WindowedVisual(IMirrorable arcadVisual3D)
        {
            // Source is set from the resolved model, so the clone copies that model's visual tree
            // rather than the passed object's.
            ArcadVisual3D = (IMirrorable)arcadVisual3D.Model;
            Source = ArcadVisual3D.Model;
            if (ArcadVisual3D is BracketArcadVisual3D)
            {
                var bracket = ArcadVisual3D as BracketArcadVisual3D;
                bracket.RevisedTransformationList.CollectionChanged += RevisedTransformationList_CollectionChanged;
                bracket.RevisionReset += bracket_RevisionReset;
            }
            if (ArcadVisual3D is ToothBoxArcadVisual)
            {
                var axis = ArcadVisual3D as ToothBoxArcadVisual;
                axis.BoxUpdated += axis_BoxUpdated;
            }

            if (ArcadVisual3D is AttachmentVsiVisual)
            {
                var attach = ArcadVisual3D as AttachmentVsiVisual;
                attach.RevisionTransformed += Attachment_RevisionTransformed;
            }

            // Only sources that are none of the three special kinds use the general event, which
            // is subscribed on the passed argument rather than on the resolved ArcadVisual3D.
            if (ArcadVisual3D is ToothBoxArcadVisual == false && ArcadVisual3D is BracketArcadVisual3D == false && ArcadVisual3D is AttachmentVsiVisual == false)
            {
                arcadVisual3D.RevisionTransformed += arcadVisual3D_RevisionTransformed;
            }
        }

        private void Manipulator_Transform3DTransformed(object sender, Transform3DTransformedEventArgs e)
        {
            Transform = ArcadVisual3D.GetFinalTransform();
        }

        private void Attachment_RevisionTransformed(object sender, EventArgs e)
        {
            var attach = ArcadVisual3D as AttachmentVsiVisual;
            Transform = attach.Transform;
        }

        /// <summary>
        /// Expects the source to be a ToothArcadVisual3D; the tooth copy takes the tooth's current
        /// transform.
        /// </summary>
        private void arcadVisual3D_RevisionTransformed(object sender, EventArgs e)
        {
            var tooth = ArcadVisual3D as ToothArcadVisual3D;
            Transform = tooth.Transform;

            // transform attachments of this tooth
            var viewport = FindParent<HelixViewport3D>(this);
            var cuttingPlaneGroup = FindParent<CuttingPlaneGroup>(this);
            CuttingPlaneGroup cGroup = null;

            // Inside a HelixViewport3D, the first CuttingPlaneGroup among its direct children is
            // used, and First throws if there is none. Otherwise the nearest CuttingPlaneGroup
            // ancestor is used, which may be null.
            if (viewport != null)
            {
                cGroup = viewport.Children
                    .OfType<CuttingPlaneGroup>()
                    .First();
            }
            else
            {
                cGroup = cuttingPlaneGroup;
            }
            if (cGroup != null)
            {
                // Every attachment copy in the group is reset to its own source's transform, which
                // may have changed together with the tooth.
                var attachments =
                cGroup.Children.OfType<WindowedVisual>().Where(p => p.ArcadVisual3D is AttachmentVsiVisual);
                foreach (var windowedVisual in attachments)
                {
                    var attach = windowedVisual.ArcadVisual3D as AttachmentVsiVisual;
                    windowedVisual.Transform = attach.Transform;
                }
            }

            // Runs after the copies have been moved.
            tooth.UpdateOverbiteOverjet();
        }

        private void bracket_RevisionReset(object sender, EventArgs e)
        {
            var bracket = ArcadVisual3D as BracketArcadVisual3D;
            if (bracket != null)
            {
                Transform = bracket.GetFinalTransform3D();
                // After a reset the handler is attached again, once.
                bracket.RevisedTransformationList.CollectionChanged -= RevisedTransformationList_CollectionChanged;
                bracket.RevisedTransformationList.CollectionChanged += RevisedTransformationList_CollectionChanged;
            }
        }

        /// <summary>
        /// Tooth-box copies take the box's final transform each time the box is updated.
        /// </summary>
        private void axis_BoxUpdated(object sender, EventArgs e)
        {
            var axis = ArcadVisual3D as ToothBoxArcadVisual;
            if (axis != null)
            {
                Transform = axis.GetFinalTransform3D();
            }
        }

        /// <summary>
        /// Any change to the bracket's revised transformation list recomputes the copy's transform
        /// from the bracket's final transform.
        /// </summary>
        private void RevisedTransformationList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var bracket = ArcadVisual3D as BracketArcadVisual3D;
            if (bracket != null)
            {
                Transform = bracket.GetFinalTransform3D();
            }
        }


        /// <summary>
        /// All subscriptions made in the constructor are removed here.
        /// </summary>
        public void Dispose()
        {
            // Each cast matches the subscription made for that kind. Removing a handler that was
            // never added has no effect, so the final unconditional removal does nothing for the
            // special kinds.
            var bracket = ArcadVisual3D as BracketArcadVisual3D;
            if (bracket != null)
            {
                bracket.RevisedTransformationList.CollectionChanged -= RevisedTransformationList_CollectionChanged;
                bracket.RevisionReset -= bracket_RevisionReset;
            }
            var axis = ArcadVisual3D as ToothBoxArcadVisual;
            if (axis != null)
            {
                axis.BoxUpdated -= axis_BoxUpdated;
            }
            var attach = ArcadVisual3D as AttachmentVsiVisual;
            if (attach != null)
            {
                attach.RevisionTransformed -= Attachment_RevisionTransformed;
            }
            if (ArcadVisual3D != null)
            {
                ArcadVisual3D.RevisionTransformed -= arcadVisual3D_RevisionTransformed;
            }
        }

        /// <summary>
        /// Walks up the visual tree one parent at a time and returns the nearest ancestor of type
        /// T, excluding child itself, or null at the root. The recursion depth equals the number of
        /// ancestors visited.
        /// </summary>
        public static T FindParent<T>(DependencyObject child)
            where T : DependencyObject
        {
            //Get parent item
            var parentObject = VisualTreeHelper.GetParent(child);

            //we've reached the end of the tree
            if (parentObject == null)
                return null;

            //check if the parent matches the type we're looking for
            var parent = parentObject as T;
            if (parent != null)
                return parent;

            //use recursion to proceed with next level
            return FindParent<T>(parentObject);
        }
    }
}
