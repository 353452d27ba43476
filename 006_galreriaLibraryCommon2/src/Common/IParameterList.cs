namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary>
  /// A variable container that holds the parameters of a call.
  /// </summary>
  public interface IParameterList : IVariableContainer
  {
  }
}
