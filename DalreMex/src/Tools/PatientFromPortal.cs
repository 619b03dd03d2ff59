/*
 * Plain settable data holder with no logic: one integer and two string properties.
 */
using GarroLix.Receptionist.Patient;

namespace DalreMex.Tools
{
    class PatientFromPortal
    {

        public int orderPublicId { get; set; }
        public string ReferenceNumber { get; set; }
        public string PortalName { get; set; }
    }
}
