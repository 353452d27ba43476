/*
 * Codes for documentation header fields; values run 1401 to 1407, with Individual at 1410.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	public enum DocumentationItems : int
	{
		Individual = 1410,
		Designation = 1401,
		Company = 1402,
		Department = 1403,
		PartNumber = 1404,
		SerialNumber = 1405,
		User = 1406,
		Comment = 1407,
	}
}
