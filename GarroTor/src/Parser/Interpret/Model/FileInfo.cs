/*
 * Plain value holder for an arch, type, name and number, all kept as strings.
 */
namespace GarroTor.Parser.Interpret.Model
{
	public struct FileInfo
	{
		public string Arch { get; set; }
		public string Type { get; set; }
		public string Name { get; set; }
		public string Number { get; set; }
	}
}
