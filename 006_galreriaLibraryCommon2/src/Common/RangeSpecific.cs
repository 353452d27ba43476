namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation RangeSpecific_e
    // specifies if property is on default or specific
    // ========================================================================
    /// <summary>
    /// Specifies if a property is using NX defaults or user settings.
    /// </summary>
    public enum RangeSpecific : int
  {
    /// <summary>
    /// Use NX defaults
    /// </summary>
    Base = 0,
    /// <summary>
    /// user custom settings.
    /// </summary>
    Custom = 1,
    /// <summary>
    /// initial setting, caller is responsible to change it to a valid value
    /// </summary>
    NotInitialized = 2
  } 
}
