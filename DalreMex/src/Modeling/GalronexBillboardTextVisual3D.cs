using HelixToolkit.Wpf;

namespace DalreMex.Modeling
{
    /// <summary>
    /// A text label that knows the visual it belongs to.
    /// </summary>
    public class GalronexBillboardTextVisual3D : BillboardTextVisual3D
    {
        public object Owner { get; }

        public GalronexBillboardTextVisual3D(object owner)
        {
            Owner = owner;
        }
    }
}
