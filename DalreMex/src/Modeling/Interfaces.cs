/*
 * Declares the contracts that the program's 3D visuals implement to take part in identity,
 * selection, hover painting, opacity, visibility, transforms and cloud saving. Several interfaces
 * are empty and serve only as type tags that other code can test for. The handler methods in
 * ISelectable and IPaintable use the standard sender-and-arguments shape, so an implementer can
 * subscribe them directly to viewport and view-model events.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using GarroLix.Tools;
using HelixToolkit.Wpf;

namespace DalreMex.Modeling
{
    /// <summary>
    /// Empty marker: implementing it adds no members and only lets a visual be recognised by its
    /// type.
    /// </summary>
    public interface IGalronexVisual
    {
    }

    public interface IId
    {
        string ObjectId { get; set; }
        string ObjectName { get; set; }
    }

    public interface ISelectable
    {
        bool IsSelected { get; set; }
        void SingleObject_Checked(object sender, RoutedEventArgs e);
        void SingleObject_Unchecked(object sender, RoutedEventArgs e);
        void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e);
        void GalronexViewPort_AllDeselected(object sender, MouseEventArgs e);
    }

    public interface IClickable
    {
    }

    public interface IListable
    {
    }

    public interface IPaintable
    {
        Color Color { get; }
        double Opacity { get; }
        Material Material { get; set; }
        bool IsHover { get; set; }
        void GalronexViewPort_VisualHover(object sender, VisualSelectedEventArgs e);
        void MainViewModel_OpacityChanged(object sender, OpacityEventArgs e);
    }

    public interface IOpacityControl
    {
        double Transparency { get; }
    }

    public interface IShowable
    {
        bool ShouldBeOnScreen { get; }
        void Show();
    }

    public interface IHoverAction
    {
        void ChangeHover(bool hover);
    }

    public interface ISurface
    {
        Transform3D Transform { get; set; }
        Modifications.BracketPoints BracketPoints { get; set; }
    }

    public interface ILocatorKey
    {
        Arches Arch { get; }
        Transform3D Transform { get; set; }
        Model3D Content { get; set; }
        Transform3D FinalTransform3D { get; }
    }

    public interface IMirrorable
    {
        ModelVisual3D Model { get; }
        event EventHandler<EventArgs> RevisionTransformed;
        Transform3D GetFinalTransform();
    }

    public interface ITransformable
    {
        Transform3D Transform { get; set; }
        Transform3D PreTreatmentTransform3D { get; set; }
        void UpdateTransform();
    }

    public interface IHaveTooth
    {
        ToothGalronexVisual3D MyTooth { get; }
    }

    public interface ISuperImposable
    {
        bool OnScreen { get; }
        Transform3D SimulatedPreTreatmenTransform3D(int section);
    }

    public interface IWireScrollable
    {
        void Scroll(int delta, bool isShiftDown, bool bracketOnly);
    }

    public interface IJig
    {
        void Show();
    }

    /// <summary>
    /// ObjectId and ObjectName have the same signatures as the IId members, so a type implementing
    /// both interfaces satisfies them with one pair of properties.
    /// </summary>
    public interface ICloudSaveable
    {
        string ObjectId { get; set; }
        string ObjectName { get; set; }
        CloudItemRevision GetCloudRevision();
        /// <summary>
        /// The revision arrives typed as object, so each implementer works out its concrete
        /// revision type itself. The objectId parameter is null when the caller leaves it out.
        /// </summary>
        void LoadCloudRevision(object revision, string objectId = null);
        void RemoveCloudRevision();
        string GetGeometryId();
    }

}
