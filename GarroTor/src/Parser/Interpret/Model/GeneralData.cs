/*
 * The property names are the placeholder words a template can use; SyntacticAnalizer reads them by
 * reflection, matching names case-sensitively.
 */
namespace GarroTor.Parser.Interpret.Model
{
	public struct GeneralData
	{
		public string PatientFirstName { get; set; }
		public string PatientLastName { get; set; }
		public string DoctorName { get; set; }
		public string OrderPublicId { get; set; }
		public string ReferenceNumber { get; set; }
		public string Extension { get; set; }
		public string Arch { get; set; }
		public string Type { get; set; }
		public string Number { get; set; }
	}
}
