/*
 * Wraps one feature of a tolerance group and grades measured values against its classes through
 * native calls, each passed the owning group's Pointer and this feature's Type. TryGetClasses
 * builds the class list from a count followed by per-index name and range lookups, and both Grade
 * overloads reuse it to map an index back to a class object. IsFitFeature chooses how the
 * nominal-class overload grades: fit features are checked only against the named nominal class,
 * and other features are graded freely and then compared with it. Every native result passes
 * through Handle(Logger) before it is tested or returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Tolerance
{
  public class GalreriaToleranceFeature
  {
    /// <summary>
    /// Handed in by the group, so native errors from this feature are logged where the group's are.
    /// </summary>
    private readonly ILoggerNX Logger;

    /// <summary>
    /// Each import returns an error code and writes its results through ref parameters; strings
    /// come back as pointers to UTF-16 text, read with Marshal.PtrToStringUni.
    /// </summary>
    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_GetClassesCount(IntPtr AToleranceGroup, GalreriaToleranceFeatureType AFeatureType, ref int AClassesCount);

    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_GetNameOfClass(IntPtr AToleranceGroup, GalreriaToleranceFeatureType AFeatureType, int AClassIndex, ref IntPtr AClassName);

    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_GetValueOfClass(IntPtr AToleranceGroup, GalreriaToleranceFeatureType AFeatureType, int AClassIndex, ref double AMinValue,
      ref double AMaxValue);

    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_GetClassOfValue(IntPtr AToleranceGroup, GalreriaToleranceFeatureType AFeatureType, double AValue, ref int AClass);

    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_IsValueInClass(IntPtr AToleranceGroup, GalreriaToleranceFeatureType AFeatureType, int AClassIndex, double AValue, ref bool AClass);

    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_ToleranceGroup_IsFitFeature(IntPtr AToleranceGroup, GalreriaToleranceFeatureType AType, ref bool AIsFitFeature);

    public GalreriaToleranceFeatureType Type { get; private set; }

    public string Name { get; private set; }

    public GalreriaToleranceGroup Group { get; private set; }

    /// <summary>
    /// Queried from the native library on every read and not cached; if the call fails without
    /// writing the flag, the getter returns false.
    /// </summary>
    public bool IsFitFeature
    {
      get
      {
        var lIsFitFeature = false;
        GALRERIA_ToleranceGroup_IsFitFeature(Group.Pointer, Type, ref lIsFitFeature).Handle(Logger);
        return lIsFitFeature;
      }
    }

    /// <summary>
    /// Classes are read by index from 0 upward, so each class's position in the list equals its
    /// Index, which Grade relies on.
    /// </summary>
    public GalreriaToleranceError TryGetClasses(out IList<GalreriaToleranceClass> AClasses)
    {
      AClasses = new List<GalreriaToleranceClass>();
      var lClassesCount = 0;

      var lError = GALRERIA_ToleranceGroup_GetClassesCount(Group.Pointer, Type, ref lClassesCount).Handle(Logger);
      if (lError != GalreriaToleranceError.Success) return lError;

      for (var lClassIdx = 0; lClassIdx < lClassesCount; lClassIdx++)
      {
        var lClassPtr = IntPtr.Zero;
        lError = GALRERIA_ToleranceGroup_GetNameOfClass(Group.Pointer, Type, lClassIdx, ref lClassPtr).Handle(Logger);
        if (lError != GalreriaToleranceError.Success) break;
        var lClassName = Marshal.PtrToStringUni(lClassPtr);

        // NaN start values mean a range the native call leaves unwritten shows as NaN, not zero.
        var lMinValue = double.NaN;
        var lMaxValue = double.NaN;
        lError = GALRERIA_ToleranceGroup_GetValueOfClass(Group.Pointer, Type, lClassIdx, ref lMinValue, ref lMaxValue).Handle(Logger);
        if (lError != GalreriaToleranceError.Success) break;

        AClasses.Add(new GalreriaToleranceClass(lClassName, lMinValue, lMaxValue, lClassIdx));
      }
      // Any failed lookup clears what was gathered, so the caller receives either the full list or
      // an empty one together with the error.
      if (lError != GalreriaToleranceError.Success) AClasses.Clear();

      return lError;
    }

    /// <summary>
    /// Asks the native library for the class that holds AValue; on success the matching object is
    /// taken from a fresh TryGetClasses list, at the position given by the index.
    /// </summary>
    public GalreriaToleranceError Grade(double AValue, out GalreriaToleranceClass AActualClass)
    {
      var lClassIndex = -1;
      AActualClass = null;

      var lError = GALRERIA_ToleranceGroup_GetClassOfValue(Group.Pointer, Type, AValue, ref lClassIndex).Handle(Logger);
      if (lError != GalreriaToleranceError.Success)
      {
        // On an out-of-range result, the index written by the native call is still used to fetch a
        // class name, and the class is returned with NaN limits alongside the
        // ValueOutOfToleranceRange code.
        if (lError == GalreriaToleranceError.ValueOutOfToleranceRange)
        {
          var lClassNamePtr = IntPtr.Zero;
          lError = GALRERIA_ToleranceGroup_GetNameOfClass(Group.Pointer, Type, lClassIndex, ref lClassNamePtr).Handle(Logger);
          if (lError != GalreriaToleranceError.Success) return lError;
          var lClassName = Marshal.PtrToStringUni(lClassNamePtr);

          AActualClass = new GalreriaToleranceClass(lClassName, double.NaN, double.NaN, lClassIndex);

          return GalreriaToleranceError.ValueOutOfToleranceRange;
        }
        else
          return lError;
      }

      IList<GalreriaToleranceClass> lClasses;
      lError = TryGetClasses(out lClasses);
      if (lError != GalreriaToleranceError.Success) return lError;

      AActualClass = lClasses[lClassIndex];

      return lError;
    }

    /// <summary>
    /// The nominal class is matched by name, ignoring case, and the first match wins. For fit
    /// features the value must lie inside the nominal class, and an unknown nominal name returns
    /// ToleranceClassNotFound. For other features the value is graded, and on success it counts as
    /// out of tolerance only when the nominal class exists and compares below the actual class
    /// through GalreriaToleranceClass's &lt; operator; an unknown nominal name leaves it in
    /// tolerance.
    /// </summary>
    public GalreriaToleranceError Grade(double AValue, string ANominalClassName, out GalreriaToleranceClass AActualClass, out bool AIsOutOfTolerance)
    {
      var lError = GalreriaToleranceError.Success;
      AActualClass = null;
      AIsOutOfTolerance = false;

      IList<GalreriaToleranceClass> lClasses;
      lError = TryGetClasses(out lClasses);
      if (lError != GalreriaToleranceError.Success) return lError;

      var lNominalClass = lClasses.FirstOrDefault(c => c.Name.Equals(ANominalClassName, StringComparison.OrdinalIgnoreCase));

      if (IsFitFeature)
      {
        if (lNominalClass != null)
        {
          var lIsInClass = false;
          lError = GALRERIA_ToleranceGroup_IsValueInClass(Group.Pointer, Type, lNominalClass.Index, AValue, ref lIsInClass).Handle(Logger);
          if (lError != GalreriaToleranceError.Success) return lError;

          AIsOutOfTolerance = !lIsInClass;
          AActualClass = lNominalClass;

          return GalreriaToleranceError.Success;
        }
        else
          return GalreriaToleranceError.ToleranceClassNotFound;
      }
      else
      {
        // Errors other than Success and ValueOutOfToleranceRange fall through the switch with
        // AIsOutOfTolerance still false and are returned unchanged.
        lError = Grade(AValue, out AActualClass);
        switch (lError)
        {
          case GalreriaToleranceError.Success:
            AIsOutOfTolerance = (lNominalClass != null) && (lNominalClass < AActualClass);
            break;

          case GalreriaToleranceError.ValueOutOfToleranceRange:
            AIsOutOfTolerance = true;
            break;
        }

        return lError;
      }
    }

    /// <summary>
    /// Internal because GalreriaToleranceGroup.GetFeatures builds these, passing itself and its
    /// logger.
    /// </summary>
    internal GalreriaToleranceFeature(GalreriaToleranceGroup AGroup, GalreriaToleranceFeatureType AType, string AName, ILoggerNX ALogger)
    {
      Group = AGroup;
      Type = AType;
      Name = AName;
      Logger = ALogger;
    }
  }
}
