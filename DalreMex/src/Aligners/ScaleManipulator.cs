/*
 * ScaleManipulator groups three HelixToolkit translate manipulators along X (red), Y (green) and Z
 * (blue) and shares one TargetTransform between them. The constructor binds its own Transform and
 * each child's TargetTransform to that property, so dragging any axis updates the same transform
 * and the gizmo follows it. Bind and BindtoOriginal then tie TargetTransform and Transform to a
 * model's Transform or OriginalTransform, and UnBind clears both bindings. Every child's
 * transformed event is raised again as Transform3DTransformed. The CanTranslate flags decide which
 * children are present by rebuilding the child list.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace DalreMex.Aligners
{
    public class ScaleManipulator : ModelVisual3D
    {
        public Visual3D Visual { get; set; }

        public event EventHandler<Transform3DTransformedEventArgs> Transform3DTransformed;

        protected virtual void OnTransform3DTransformed(Transform3DTransformedEventArgs e)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave a null delegate to invoke.
            var h = Transform3DTransformed;
            if (h != null)
                h(this, e);
        }

        public ScaleManipulator()
        {
            this.translateXManipulator = new TranslateManipulator { Direction = new Vector3D(1, 0, 0), Color = Colors.Red };
            this.translateYManipulator = new TranslateManipulator { Direction = new Vector3D(0, 1, 0), Color = Colors.Green };
            this.translateZManipulator = new TranslateManipulator { Direction = new Vector3D(0, 0, 1), Color = Colors.Blue };

            // All three axes share one handler despite its X name, so a drag on any axis raises
            // the same outer event.
            this.translateXManipulator.TranslateTransform3DTransformed += this.translateXManipulator_TranslateTransform3DTransformed;
            this.translateYManipulator.TranslateTransform3DTransformed += this.translateXManipulator_TranslateTransform3DTransformed;
            this.translateZManipulator.TranslateTransform3DTransformed += this.translateXManipulator_TranslateTransform3DTransformed;

            // This self-binding places the gizmo at the target's transform; Bind and
            // BindtoOriginal later replace it with a binding to the source model.
            BindingOperations.SetBinding(this, TransformProperty, new Binding("TargetTransform") { Source = this });
            BindingOperations.SetBinding(translateXManipulator, Manipulator.TargetTransformProperty, new Binding("TargetTransform") { Source = this });
            BindingOperations.SetBinding(translateYManipulator, Manipulator.TargetTransformProperty, new Binding("TargetTransform") { Source = this });
            BindingOperations.SetBinding(translateZManipulator, Manipulator.TargetTransformProperty, new Binding("TargetTransform") { Source = this });
            this.UpdateChildren();
        }

        private void translateXManipulator_TranslateTransform3DTransformed(object sender, Transform3DTransformedEventArgs e)
        {
            OnTransform3DTransformed(e);
        }


        /// <summary>
        /// These flags default to true, so all three axes show at first, and each change rebuilds
        /// the children through ChildrenChanged.
        /// </summary>
        public static readonly DependencyProperty CanTranslateXProperty =
            DependencyProperty.Register("CanTranslateX", typeof(bool), typeof(ScaleManipulator), new UIPropertyMetadata(true, ChildrenChanged));

        public static readonly DependencyProperty CanTranslateYProperty =
            DependencyProperty.Register("CanTranslateY", typeof(bool), typeof(ScaleManipulator), new UIPropertyMetadata(true, ChildrenChanged));

        public static readonly DependencyProperty CanTranslateZProperty =
            DependencyProperty.Register("CanTranslateZ", typeof(bool), typeof(ScaleManipulator), new UIPropertyMetadata(true, ChildrenChanged));

        /// <summary>
        /// The property binds two-way by default, so once it is bound to a model's Transform, drags
        /// made through the children are written back to the model.
        /// </summary>
        public static readonly DependencyProperty TargetTransformProperty =
            DependencyProperty.Register(nameof(TargetTransform), typeof(Transform3D), typeof(ScaleManipulator),
                                        new FrameworkPropertyMetadata(Transform3D.Identity,FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public readonly TranslateManipulator translateXManipulator;
        public readonly TranslateManipulator translateYManipulator;
        public readonly TranslateManipulator translateZManipulator;
        
        public bool CanTranslateX
        {
            get
            {
                return (bool)GetValue(CanTranslateXProperty);
            }
            set
            {
                SetValue(CanTranslateXProperty, value);
            }
        }

        public bool CanTranslateY
        {
            get
            {
                return (bool)GetValue(CanTranslateYProperty);
            }
            set
            {
                SetValue(CanTranslateYProperty, value);
            }
        }

        public bool CanTranslateZ
        {
            get
            {
                return (bool)GetValue(CanTranslateZProperty);
            }
            set
            {
                SetValue(CanTranslateZProperty, value);
            }
        }

        /// <summary>
        /// Only the X manipulator is read, which is valid because the setter always writes the same
        /// value to all three.
        /// </summary>
        public Vector3D Offset
        {
            get
            {
                return this.translateXManipulator.Offset;
            }
            set
            {
                this.translateXManipulator.Offset = value;
                this.translateYManipulator.Offset = value;
                this.translateZManipulator.Offset = value;
            }
        }

        public Point3D Position
        {
            get
            {
                return this.translateXManipulator.Position;
            }
            set
            {
                this.translateXManipulator.Position = value;
                this.translateYManipulator.Position = value;
                this.translateZManipulator.Position = value;
            }
        }

        public Transform3D TargetTransform
        {
            get
            {
                return (Transform3D)this.GetValue(TargetTransformProperty);
            }
            set
            {
                SetValue(TargetTransformProperty, value);
            }
        }

        /// <summary>
        /// The TargetTransform binding carries drag results to source.Transform; the Transform
        /// binding draws the gizmo where the model now is.
        /// </summary>
        public virtual void Bind(ModelVisual3D source)
        {
            BindingOperations.SetBinding(this, TargetTransformProperty, new Binding("Transform") { Source = source });
            BindingOperations.SetBinding(this, TransformProperty, new Binding("Transform") { Source = source });
            Visual = source;
        }

        public virtual void BindtoOriginal(ModelVisual3D source)
        {
            // The "OriginalTransform" path is resolved against the source's runtime type, so the
            // binding only connects when that object has such a property.
            BindingOperations.SetBinding(this, TargetTransformProperty, new Binding("OriginalTransform") { Source = source });
            BindingOperations.SetBinding(this, TransformProperty, new Binding("OriginalTransform") { Source = source });
            Visual = source;
        }

        /// <summary>
        /// Both bindings are cleared, including the constructor's self-binding if Bind was never
        /// called; Visual keeps pointing at the last source.
        /// </summary>
        public virtual void UnBind()
        {
            BindingOperations.ClearBinding(this, TargetTransformProperty);
            BindingOperations.ClearBinding(this, TransformProperty);
        }

        protected void UpdateChildren()
        {
            // Children are rebuilt in X, Y, Z order from the current flags; with all flags false
            // the manipulator has no children.
            this.Children.Clear();
            if (this.CanTranslateX)
            {
                this.Children.Add(this.translateXManipulator);
            }

            if (this.CanTranslateY)
            {
                this.Children.Add(this.translateYManipulator);
            }

            if (this.CanTranslateZ)
            {
                this.Children.Add(this.translateZManipulator);
            }
        }

        /// <summary>
        /// This callback is only registered on ScaleManipulator properties, so d is always a
        /// ScaleManipulator.
        /// </summary>
        private static void ChildrenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ScaleManipulator)d).UpdateChildren();
        }

    }
}
