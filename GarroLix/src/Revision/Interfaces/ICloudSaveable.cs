/*
 * Declares identity, naming, and load, produce and remove operations for items saved as cloud
 * revisions.
 */
using SyviNor.Models.ApiTools;

namespace GarroLix.Revision.Interfaces
{
	internal interface ICloudSaveable
	{
		string ObjectId { get; set; }
		string ObjectName { get; set; }
		CloudItemRevision GetCloudRevision();
		void LoadCloudRevision(object revision);
		void RemoveCloudRevision();
		string GetGeometryId();
	}
}
