/*
 * Holds one flank's base nominals, with flank and helix direction that only derived classes can
 * set, and converts diameter names to numbers.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;

using System.Globalization;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
  public class TFlankNominals<BaseNominalsType>
  {
    public TFlankNominals(BaseNominalsType ABaseNominals)
    {
      BaseNominals = ABaseNominals;
    }

    public BaseNominalsType BaseNominals { get; protected set; }
    public TFlankDirection Direction { get; protected set; }
    public THelixDirection HelixDirection { get; protected set; }

    public virtual double GetDiameterFromString(string ADiameterName)
    {
      // Parses with any number style under invariant culture, so "12.5" gives 12.5, while
      // unparsable text returns NaN instead of throwing.
      if (!double.TryParse(ADiameterName, NumberStyles.Any, CultureInfo.InvariantCulture, out double result))
        return double.NaN;

      return result;
    }
  }
}
