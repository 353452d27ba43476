/*
 * Cast helpers turn a variable container into TVariable or IParameterList, giving null when the
 * type doesn't match.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public static class VariableExtension
  {
    public static TVariable AsGalreriaVariable(this IVariableContainer ASource)
    {
      return ASource as TVariable;
    }

    public static IParameterList AsGalreriaParameterList(this IVariableContainer ASource)
    {
      return ASource as IParameterList;
    }
  }
}
