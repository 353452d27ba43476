using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary>
  /// Type of the value an interpreter function returns.
  /// </summary>
  public enum FunctionType
  {
    /// <summary>
    /// The @ lets the keyword string serve as the member name.
    /// </summary>
    @string
  }

  /// <summary>
  /// Can only be placed on methods and records the type of the value the method returns.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public class FunctionTypeAttribute : Attribute
  {
    public FunctionType Type { get; }

    public FunctionTypeAttribute(FunctionType AType)
    {
      Type = AType;
    }
  }
}
