/*
 * Lists three regions: America, Europe and Australia.
 */
namespace TorviLio
{
    public enum Regions
    {
        America, Europe, Australia
    }
}
