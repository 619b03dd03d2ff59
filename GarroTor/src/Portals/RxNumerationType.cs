/*
 * Numbering styles that a client portal's RxNumerationType takes from the company config.
 */
namespace GarroTor.Portals
{
    public enum RxNumerationType
    {
	    Normal,
	    European
    }
}
