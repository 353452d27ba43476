using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Each value names a separate kind of identifier: measured objects, calculated results, tasks
	/// and transformations.
	/// </summary>
	public enum GenerateNumberID: int
	{
		ObjectID = 0, //for geometric objects (measured)
		ResID = 1, //unique number for results (calculated)
		TaskID = 2, //e.g. transformation from drawing to object (reference) or from GCStoCylinder (calculated)
		TransformationID = 3, //e.g. GCStoCylinder
	}
}
