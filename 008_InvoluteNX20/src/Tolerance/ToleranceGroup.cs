/*
 * Wraps a native tolerance-group handle and exposes its name, type, per-feature switches, class
 * names, features, allowances and process and fit types. Every member passes Pointer to the native
 * library, and GetFeatures hands this group to each feature it creates, so features reuse the same
 * handle. List getters follow one pattern: ask for a count, then fetch each item by index from 0,
 * building a new list on every call. Native results go through Handle(Logger) and are otherwise
 * discarded, so these members return whatever value the out variables hold after the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Tolerance
{
  public class GalreriaToleranceGroup
  {
    private readonly ILoggerNX Logger;

    /// <summary>
    /// Internal so that GalreriaToleranceFeature can pass the same native handle in its own calls.
    /// </summary>
    internal IntPtr Pointer { get; private set; }
    /// <summary>
    /// The parent object that created this group; only stored here.
    /// </summary>
    public GalreriaTolerance Tolerance { get; private set; }

    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_GetName(IntPtr AToleranceGroup, ref IntPtr AName);

    [DllImport("galreriaLibraryTolerance.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_GetType(IntPtr AToleranceGroup, ref GalreriaToleranceGroupType AType);

    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_GetFeatureCount(IntPtr AToleranceGroup, ref int AFeatureCount);

    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_GetFeatureName(IntPtr AToleranceGroup, int AFeatureIndex, ref IntPtr AFeatureName);

    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_GetFeatureType(IntPtr AToleranceGroup, int AFeatureIndex, ref GalreriaToleranceFeatureType AFeatureType);

    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_GetAllowanceCount(IntPtr AToleranceGroup, ref int AAllowanceCount);

    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_GetAllowanceIdentifier(IntPtr AToleranceGroup, int AAllowanceIndex, ref IntPtr AAllowanceIdentifier);

    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_GetProcessingTypeCount(IntPtr AToleranceGroup, ref int AProcessingTypeCount);

    /// <summary>
    /// The index parameter, named AAllowanceIndex here, selects a processing type; the same holds
    /// for the post-processing and fit-type imports below.
    /// </summary>
    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_GetProcessingType(IntPtr AToleranceGroup, int AAllowanceIndex, ref GalreriaProductionProcessType AProcessingType);

    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_GetPostProcessingTypeCount(IntPtr AToleranceGroup, ref int APostProcessingTypeCount);

    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_GetPostProcessingType(IntPtr AToleranceGroup, int AAllowanceIndex, ref GalreriaPostProcessType APostProcessingType);

    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_GetFitTypeCount(IntPtr AToleranceGroup, ref int AFitTypeCount);

    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_GetFitType(IntPtr AToleranceGroup, int AAllowanceIndex, ref GalreriaFitTypes AFitType);

    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_SetSwitch(IntPtr AToleranceGroup, GalreriaToleranceFeatureType AType, GalreriaToleranceGroupSwitch ASwitch, bool AEnabled);

    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_GetSwitch(IntPtr AToleranceGroup, GalreriaToleranceFeatureType AType, GalreriaToleranceGroupSwitch ASwitch, ref bool AEnabled);

    /// <summary>
    /// Writes a pointer to an array of string pointers and the number of entries in it.
    /// </summary>
    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_GetAllClassNames(IntPtr AToleranceGroup, ref IntPtr AClassNames, ref int ACount);

    /// <summary>
    /// Read from the native library on each access; the returned UTF-16 text is copied into a
    /// managed string.
    /// </summary>
    public string Name
    {
      get
      {
        var lPtr = IntPtr.Zero;
        GALRERIA_ToleranceGroup_GetName(Pointer, ref lPtr).Handle(Logger);
        return Marshal.PtrToStringUni(lPtr);
      }
    }

    /// <summary>
    /// Stays Undefined (-1) if the native call does not write a type.
    /// </summary>
    public GalreriaToleranceGroupType Type
    {
      get
      {
        var lType = GalreriaToleranceGroupType.Undefined;
        GALRERIA_ToleranceGroup_GetType(Pointer, ref lType).Handle(Logger);
        return lType;
      }
    }

    /// <summary>
    /// The switch applies to one feature type; the result is only logged, so callers cannot tell
    /// whether the change took effect.
    /// </summary>
    public void SetSwitch(GalreriaToleranceFeatureType AFeatureType, GalreriaToleranceGroupSwitch ASwitch, bool AEnabled)
    {
      GALRERIA_ToleranceGroup_SetSwitch(Pointer, AFeatureType, ASwitch, AEnabled).Handle(Logger);
    }

    /// <summary>
    /// Returns false when the native call leaves the flag unwritten.
    /// </summary>
    public bool GetSwitch(GalreriaToleranceFeatureType AFeatureType, GalreriaToleranceGroupSwitch ASwitch)
    {
      var lEnabled = false;
      GALRERIA_ToleranceGroup_GetSwitch(Pointer, AFeatureType, ASwitch, ref lEnabled).Handle(Logger);
      return lEnabled;
    }

    /// <summary>
    /// The native side supplies an array of lNamesCount string pointers; Marshal.Copy copies those
    /// pointer values into a managed array, and each one is then read as UTF-16. For example, a
    /// count of 3 copies three IntPtrs and yields three names, and a count of 0 yields an empty
    /// list.
    /// </summary>
    public ICollection<string> GetAllClassNames()
    {
      var lNamesPtr = IntPtr.Zero;
      var lNamesCount = 0;
      GALRERIA_ToleranceGroup_GetAllClassNames(Pointer, ref lNamesPtr, ref lNamesCount).Handle(Logger);

      var lPtrArr = new IntPtr[lNamesCount];
      Marshal.Copy(lNamesPtr, lPtrArr, 0, lNamesCount);

      return lPtrArr.Select(APtr => Marshal.PtrToStringUni(APtr)).ToList();
    }

    /// <summary>
    /// Feature type and name are read per index, and each feature is created with this group and
    /// the shared logger, so its later calls use this group's Pointer.
    /// </summary>
    public IList<GalreriaToleranceFeature> GetFeatures()
    {
      var lFeatures = new List<GalreriaToleranceFeature>();
      var lFeatureCount = int.MaxValue;
      GALRERIA_ToleranceGroup_GetFeatureCount(Pointer, ref lFeatureCount).Handle(Logger);

      for (var lFeatureIndex = 0; lFeatureIndex < lFeatureCount; lFeatureIndex++)
      {
        // Stays Undefined (0x7FFFFFFF) if the type lookup fails without writing.
        var lFeatureType = GalreriaToleranceFeatureType.Undefined;
        GALRERIA_ToleranceGroup_GetFeatureType(Pointer, lFeatureIndex, ref lFeatureType).Handle(Logger);
        var lFeatureNamePtr = IntPtr.Zero;
        GALRERIA_ToleranceGroup_GetFeatureName(Pointer, lFeatureIndex, ref lFeatureNamePtr).Handle(Logger);
        var lFeatureName = Marshal.PtrToStringUni(lFeatureNamePtr);

        lFeatures.Add(new GalreriaToleranceFeature(this, lFeatureType, lFeatureName, Logger));
      }

      return lFeatures;
    }

    /// <summary>
    /// Allowances are exposed only as identifier strings read per index.
    /// </summary>
    public IList<string> GetAllowances()
    {
      var lAllowances = new List<string>();
      var lAllowanceCount = int.MaxValue;
      GALRERIA_ToleranceGroup_GetAllowanceCount(Pointer, ref lAllowanceCount).Handle(Logger);

      for (var lAllowanceIndex = 0; lAllowanceIndex < lAllowanceCount; lAllowanceIndex++)
      {
        var lAllowanceTypePtr = IntPtr.Zero;
        GALRERIA_ToleranceGroup_GetAllowanceIdentifier(Pointer, lAllowanceIndex, ref lAllowanceTypePtr).Handle(Logger);
        var lAllowance = Marshal.PtrToStringUni(lAllowanceTypePtr);

        lAllowances.Add(lAllowance);
      }

      return lAllowances;
    }

    /// <summary>
    /// Entries the native call leaves unwritten show up as Undefined in the list.
    /// </summary>
    public IList<GalreriaProductionProcessType> GetProcessingTypes()
    {
      var lProcessTypes = new List<GalreriaProductionProcessType>();
      var lProcessTypeCount = int.MaxValue;
      GALRERIA_ToleranceGroup_GetProcessingTypeCount(Pointer, ref lProcessTypeCount).Handle(Logger);

      for (var lProcessTypeIndex = 0; lProcessTypeIndex < lProcessTypeCount; lProcessTypeIndex++)
      {
        var lProcessType = GalreriaProductionProcessType.Undefined;
        GALRERIA_ToleranceGroup_GetProcessingType(Pointer, lProcessTypeIndex, ref lProcessType).Handle(Logger);

        lProcessTypes.Add(lProcessType);
      }

      return lProcessTypes;
    }

    /// <summary>
    /// Same count-then-index pattern as GetProcessingTypes, with post-processing values.
    /// </summary>
    public IList<GalreriaPostProcessType> GetPostProcessingTypes()
    {
      var lProcessTypes = new List<GalreriaPostProcessType>();
      var lProcessTypeCount = int.MaxValue;
      GALRERIA_ToleranceGroup_GetPostProcessingTypeCount(Pointer, ref lProcessTypeCount).Handle(Logger);

      for (var lProcessTypeIndex = 0; lProcessTypeIndex < lProcessTypeCount; lProcessTypeIndex++)
      {
        var lProcessType = GalreriaPostProcessType.Undefined;
        GALRERIA_ToleranceGroup_GetPostProcessingType(Pointer, lProcessTypeIndex, ref lProcessType).Handle(Logger);

        lProcessTypes.Add(lProcessType);
      }

      return lProcessTypes;
    }

    /// <summary>
    /// Each entry can be a combined GalreriaFitTypes value, such as FilletRootSide.
    /// </summary>
    public IList<GalreriaFitTypes> GetFitTypes()
    {
      var lFitTypes = new List<GalreriaFitTypes>();
      var lFitTypeCount = int.MaxValue;
      GALRERIA_ToleranceGroup_GetFitTypeCount(Pointer, ref lFitTypeCount).Handle(Logger);

      for (var lFitTypeIndex = 0; lFitTypeIndex < lFitTypeCount; lFitTypeIndex++)
      {
        var lFitType = GalreriaFitTypes.Undefined;
        GALRERIA_ToleranceGroup_GetFitType(Pointer, lFitTypeIndex, ref lFitType).Handle(Logger);

        lFitTypes.Add(lFitType);
      }

      return lFitTypes;
    }

    /// <summary>
    /// Internal, so groups are created only inside this assembly around an existing native handle.
    /// </summary>
    internal GalreriaToleranceGroup(GalreriaTolerance ATolerance, IntPtr APointer, ILoggerNX ALogger)
    {
      Tolerance = ATolerance;
      Pointer = APointer;
      Logger = ALogger;
    }
  }
}
