/*
 * Declares one parameterless export operation for implementing types to provide.
 */
namespace GarroLix.Interfaces
{
	public interface IModelExport
	{
		void Export();
	}
}
