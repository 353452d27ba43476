/*
 * Three licence states with explicit values 0 to 2: Licenced, Limited, Blocked.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common.Licence
{
	public enum LicenceClassification
	{
		Licenced		= 0,
		Limited			= 1,
		Blocked			= 2
	}
}
