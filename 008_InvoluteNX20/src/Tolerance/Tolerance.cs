/*
 * Wraps a native tolerance library through P/Invoke. The constructor creates a native object for
 * the given workpiece type and keeps its handle in Pointer, and every other member passes that
 * handle back to the library. The numeric and enum properties map to named double parameters in
 * the native object. Allowance sends text, and GetGroups lists the native groups, wrapping each
 * with this object as its owner. Every native error code goes through Handle, which logs any code
 * other than Success and returns it. Only GetGroups acts on that code; elsewhere, failures are
 * logged and do not throw.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Tolerance
{
  /// <summary>
  /// The tolerance library for one kind of workpiece: takes the nominal data of the workpiece and hands out
  /// the tolerance groups (standards) that tolerance its features.
  /// </summary>
  public class GalreriaTolerance
  {
    /// <summary>
    /// May be null, because Handle logs through a null-conditional call and then simply stays
    /// silent.
    /// </summary>
    private readonly ILoggerNX Logger;

    /// <summary>
    /// Stays IntPtr.Zero when the native create call does not write a handle.
    /// </summary>
    internal IntPtr Pointer { get; private set; }

    [DllImport("galreriaLibraryTolerance.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_Tolerance_Create(GalreriaToleranceType AType, ref IntPtr ATolerance);

    /// <summary>
    /// CharSet.Unicode marshals parameter names as UTF-16 strings.
    /// </summary>
    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_Tolerance_SetParameter(IntPtr ATolerance, string AName, double AValue);

    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_Tolerance_GetParameter(IntPtr ATolerance, string AName, ref double AValue);

    [DllImport("galreriaLibraryTolerance.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_Tolerance_SetAllowance(IntPtr ATolerance, string AAllowance);

    [DllImport("galreriaLibraryTolerance.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_Tolerance_GetGroupCount(IntPtr ATolerance, ref int AGroupCount);

    [DllImport("galreriaLibraryTolerance.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern GalreriaToleranceError GALRERIA_Tolerance_GetGroup(IntPtr ATolerance, int AGroupIndex, ref IntPtr AToleranceGroup);

    private double Get(string AName)
    {
      // If the native call fails without writing the value, the getter returns NaN, and the error
      // is only logged.
      var lValue = double.NaN;
      GALRERIA_Tolerance_GetParameter(Pointer, AName, ref lValue).Handle(Logger);
      return lValue;
    }

    private void Set(string AName, double AValue)
    {
      // Errors are logged but not thrown, so a rejected value goes unnoticed by the caller.
      GALRERIA_Tolerance_SetParameter(Pointer, AName, AValue).Handle(Logger);
    }

    /// <summary>
    /// Nothing is cached here: every read and every write is a separate native call keyed by the
    /// parameter name.
    /// </summary>
    public double AlphaN { get => Get("alpha_n"); set => Set("alpha_n", value); }
    public double Beta { get => Get("beta"); set => Set("beta", value); }
    public double AddendumModificationFactor { get => Get("addendum_modification"); set => Set("addendum_modification", value); }
    public double FaceWidth { get => Get("face_width"); set => Set("face_width", value); }
    public double AxialModule { get => Get("axial_module"); set => Set("axial_module", value); }
    public double NormalModule { get => Get("normal_module"); set => Set("normal_module", value); }
    public double RootDiameter { get => Get("root_diameter"); set => Set("root_diameter", value); }
    public double TipDiameter { get => Get("tip_diameter"); set => Set("tip_diameter", value); }
    public double ReferenceDiameter { get => Get("reference_diameter"); set => Set("reference_diameter", value); }
    public double PitchDiameter { get => Get("pitch_diameter"); set => Set("pitch_diameter", value); }
    public double ToleranceDiameter { get => Get("tolerance_diameter"); set => Set("tolerance_diameter", value); }
    public double Diameter { get => Get("diameter"); set => Set("diameter", value); }
    public double ProbeDiameter { get => Get("probe_diameter"); set => Set("probe_diameter", value); }
    public double DesignFis { get => Get("design_fis"); set => Set("design_fis", value); }
    /// <summary>
    /// Integer parameters travel as doubles, so setting widens the value, and getting truncates
    /// toward zero (18.0 gives 18).
    /// </summary>
    public int Teeth { get => (int)Get("teeth"); set => Set("teeth", value); }
    public int Threads { get => (int)Get("threads"); set => Set("threads", value); }
    public int Sector { get => (int)Get("sector"); set => Set("sector", value); }
    /// <summary>
    /// Enums are stored as their integer value converted to a double and are cast back the same
    /// way.
    /// </summary>
    public TInternalExternal IntExt { get => (TInternalExternal)(int)Get("int_ext"); set => Set("int_ext", (int)value); }
    public GalreriaFitTypes Fit { get => (GalreriaFitTypes)(int)Get("fit"); set => Set("fit", (int)value); }
    public GalreriaProductionProcessType Processing { get => (GalreriaProductionProcessType)(int)Get("processing"); set => Set("processing", (int)value); }
    public GalreriaPostProcessType PostProcessing { get => (GalreriaPostProcessType)(int)Get("post_processing"); set => Set("post_processing", (int)value); }

    /// <summary>
    /// Write-only, since there is no native call here to read the allowance back.
    /// </summary>
    public string Allowance
    {
      set { GALRERIA_Tolerance_SetAllowance(Pointer, value).Handle(Logger); }
    }

    /// <summary>
    /// Asks for the count first; if the count call fails, the count stays 0 and the list comes back
    /// empty.
    /// </summary>
    public IList<GalreriaToleranceGroup> GetGroups()
    {
      var lGroups = new List<GalreriaToleranceGroup>();
      var lGroupCount = 0;
      GALRERIA_Tolerance_GetGroupCount(Pointer, ref lGroupCount).Handle(Logger);

      for (var lGroupIndex = 0; lGroupIndex < lGroupCount; lGroupIndex++)
      {
        var lGroupPtr = IntPtr.Zero;
        // A group whose fetch fails is skipped, so the list can be shorter than the count, and
        // list positions then differ from native indices.
        if (GALRERIA_Tolerance_GetGroup(Pointer, lGroupIndex, ref lGroupPtr).Handle(Logger) == GalreriaToleranceError.Success)
          lGroups.Add(new GalreriaToleranceGroup(this, lGroupPtr, Logger));
      }

      return lGroups;
    }

    public GalreriaTolerance(GalreriaToleranceType AType, ILoggerNX ALogger)
    {
      Logger = ALogger;
      var lPointer = IntPtr.Zero;
      // The error is only logged, so the object is constructed even when creation fails.
      GALRERIA_Tolerance_Create(AType, ref lPointer).Handle(Logger);
      Pointer = lPointer;
    }
  }

  public static class GalreriaToleranceErrorExtension
  {
    /// <summary>
    /// Logs an error that the tolerance library answers and hands it on.
    /// </summary>
    public static GalreriaToleranceError Handle(this GalreriaToleranceError AError, ILoggerNX ALogger)
    {
      // Success passes through silently; any other code is logged with its enum name and prefixed
      // with the library name.
      if (AError != GalreriaToleranceError.Success)
        ALogger?.Error($"galreriaLibraryTolerance: {AError}");
      return AError;
    }
  }
}
