using System.Collections.Generic;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary> 
  /// Defines the shared context (source) of a variable.
  /// </summary>
  public enum VariableSource
  {
    /// <summary>
    /// Variables with this source have a global context. 
    /// </summary>
    System,
    /// <summary>
    /// Variables with this source are defined in the context of a report.
    /// </summary>
    Report,
    /// <summary>
    /// Variables with this source are defined in the context of a page.
    /// </summary>
    Page
  }

  // ========================================================================
  // Documentation IVariableContainer
  // ========================================================================
  public interface IVariableContainer : IEnumerable<IVariableContainer>
  {
    /// <summary>
    /// The context to which pertains the variables of this container.
    /// </summary>
    VariableSource Source { get; }

    /// <summary>
    /// Enumeration yields nested containers, not variables; GetVariable looks a variable up by
    /// name.
    /// </summary>
    TVariable GetVariable(string AName);
    /// <summary>
    /// Results go into the caller's list, so several containers can fill one list.
    /// </summary>
    void CollectAllVariablesVarietiesOf(List<object> AResult, string AVariablenName);
    IVariableContainer Copy();
  }
}
