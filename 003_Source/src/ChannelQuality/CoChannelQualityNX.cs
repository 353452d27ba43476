using MSXML2;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Tolerance;

namespace Zenlelio.DortaRa.InvoluteNX.ChannelQuality
{
  /// <summary>
  /// Anstatt viele einzelne Merkmalsqualitäten im Bericht auszugeben, werden aus
  /// allen einzelnen Qualitäten die Gesamtqualitäten gebildet, geprüft und
  /// ins Result geschrieben.
  /// </summary>
  [AutomationProxy(true)]
  [ComVisible(true)]
  [Guid("FC51CB06-C20A-40A0-8832-7A172D4B80F8")]
  [ClassInterface(ClassInterfaceType.None)]
  public class CoChannelQualityNX : TCommonRootChannel, IDisposable
  {


    #region Constructor

    /// <summary>
    /// Tolerance and group stay null until a grade or info command builds them. The collected
    /// qualities persist for the lifetime of the instance.
    /// </summary>
    public CoChannelQualityNX() : base(DefaultChannelName)
    {
      _Tolerance = null;
      _ToleranceGroup = null;

      _OverallQualities = new List<OverallQuality>();
    }


    #endregion

    #region Members

    /// <summary>
    /// Der Standardname dieses Kanals. Diese Bezeichnung ist
    /// maschinenlesbar und eignet sich nicht als sprechender Name.
    /// </summary>
    public const string DefaultChannelName = "galreriaChannelQuality";

    /// <summary>
    /// Die gesammelten Gesamtqualitäten
    /// </summary>
    private readonly List<OverallQuality> _OverallQualities;

    /// <summary>
    /// Toleranz aktueller Messgroessen
    /// </summary>
    private GalreriaTolerance _Tolerance;

    /// <summary>
    /// Toleranzgruppe in der Tolerance, als übergebener Name
    /// </summary>
    private GalreriaToleranceGroup _ToleranceGroup;

    /// <summary>
    /// Gibt an, ob das Objekt bereits freigegeben wurde
    /// </summary>
    private bool Disposed;

    #endregion

    #region Event / Delegate

    #endregion

    #region Methods

    /// <summary>
    /// Initialisiert die Toleranz mit allen Basisangaben zur Verzahnung.
    /// </summary>
    /// <param name="AWorkpiece">Der Messling</param>
    /// <param name="ANominalsNode">Der globale oder übergebene XML-Knoten nominals (null möglich)</param>
    /// <param name="AAdditionalsNode">Der XML-Knoten additionals (null bei nominals=null)</param>
    /// <returns>OK wenn erfolgreich</returns>
    private ChannelResult InitializeBasicTolerance(IWorkpieceNX AWorkpiece, out IXMLDOMNode ANominalsNode, out IXMLDOMNode AAdditionalsNode)
    {
      // Set first so every early return leaves both out parameters defined.
      ANominalsNode = null;
      AAdditionalsNode = null;

      if (AWorkpiece == null)
      {
        Logger?.Error("Workpiece not found! {A48F65AB-005E-4C2D-97E7-D49D8850BD40}");
        return ChannelResult.CommandFailed;
      } // if

      if (AWorkpiece.DataStore == null)
      {
        Logger?.Error("Workpiece datastore not found! {2E03E97C-30F5-46EA-89B8-A49ECD872C56}");
        return ChannelResult.CommandFailed;
      } // if

      // Takes the first nominals element anywhere in the datastore.
      ANominalsNode = AWorkpiece.DataStore.GetNodeExt("//nominals");

      // Missing type defaults to "gear". The same text is used as an element name in the results
      // path below.
      string LToleranceType = ANominalsNode.GetAttributeValue("type", "gear");
      GalreriaToleranceType LType;
      if (!ToleranceType.TryConvertToToleranceType(LToleranceType, out LType))
      {
        Logger?.Error($"Unknown tolerance type '{LToleranceType}'!");
        return ChannelResult.CommandFailed;
      } // if

      // This can be null when the results have no additionals for this type.
      AAdditionalsNode = AWorkpiece.DataStore.GetNode($"//results/{LToleranceType}/additionals");

      // Sicherstellung dass sowohl innere oder äußere Verzahnung initialisiert wird
      if (LType.HasFlag(GalreriaToleranceType.Gear))
      {
        LType |= GalreriaToleranceType.Gear;
      } // if
      else if (LType.HasFlag(GalreriaToleranceType.Gear))
      {
        LType |= GalreriaToleranceType.Gear;
      } // else if

      if (LType.HasFlag(GalreriaToleranceType.Rotor))
      {
        // Bei Zahnwelle muss eine Toleranz Verzahnung angenommen werden
        LType |= GalreriaToleranceType.Gear | GalreriaToleranceType.Gear;
      } // if

      // Replaces any tolerance built by an earlier command on this instance.
      _Tolerance = new GalreriaTolerance(LType, Logger?.MakeContext("galreriaLibraryTolerance"));

      return ChannelResult.NoError;
    } // InitializeBasicTolerance


    /// <summary>
    /// Liest den Date-Knoten im Result-Objekt oder im globalen (Workpiece) nominals ein, um _Tolerance
    /// neu zu initialisieren und am Ergebnisobjekt entsprechende Abweichungsdaten auszuwerten.
    /// </summary>
    /// <param name="AResultObjectNode">Der Knoten task(WAV) oder stripes(FW) eines Results oder null für globale Toleranz</param>
    /// <param name="ANominalsNode">Der globale oder übergebene XML-Knoten nominals</param>
    /// <param name="AAdditionalsNode">Der XML-Knoten additionals</param>
    /// <returns>OK wenn in der Verzahnungsdatenstruktur eine Änderung erkannt wurde, sonst Warnung</returns>
    private ChannelResult ReadResultObjectTolerance(IXMLDOMNode AResultObjectNode, IXMLDOMNode ANominalsNode, IXMLDOMNode AAdditionalsNode)
    {
      // General data path. It is narrowed by direction further down for per-flank overrides.
      string LDataPath = "basics/data";

      if (_Tolerance == null)
      {
        Logger?.Error("Tolerance initialization failed!");
        return ChannelResult.CommandFailed;
      } // if

      // Results are OR-combined so that a failure from any step survives into the return value.
      ChannelResult LResult = ChannelResult.NoError;

      // not(@direction) selects the general data block, not the per-flank blocks.
      IXMLDOMNode LNominalsDataNode = ANominalsNode.GetNode(LDataPath.AddCondition("not(@direction)", "and"));
      IXMLDOMNode LAdditionalsDataNode = AAdditionalsNode.GetNode(LDataPath.AddCondition("not(@direction)", "and"));

      // Order matters: nominal values first, then derived values, then additionals. Additionals
      // only fill modules still NaN, and they override the pitch diameter when present.
      LResult |= InitializeNominalData(LNominalsDataNode);

      LResult |= CalulateImplicitNominalData();

      LResult |= ReadAdditionalData(LAdditionalsDataNode);

      // A null result object means the global tolerance; the info commands use this path.
      if (AResultObjectNode == null)
      {
        // globale Toleranz
        return LResult;
      } // if

      string LDirection = AResultObjectNode.GetAttributeValue("direction", "");
      if (string.IsNullOrWhiteSpace(LDirection))
      {
        return LResult;
      } // if

      // Narrowed to the data block whose direction attribute equals the result object's direction.
      LDataPath = LDataPath.AddCondition($"@direction='{LDirection}'", "and");

      IXMLDOMNode LResultNominalsDataNode = ANominalsNode.GetNode(LDataPath);
      IXMLDOMNode LResultAdditionalsDataNode = AAdditionalsNode.GetNode(LDataPath);

      // Flank data overrides only the values it contains. Derived values are then recomputed from
      // the merged set.
      LResult |= ReadSpecificNominalData(LResultNominalsDataNode);
      LResult |= CalulateImplicitNominalData();

      LResult |= ReadAdditionalData(LResultAdditionalsDataNode);

      return LResult;
    } // ReadResultObjectTolerance


    /// <summary>
    /// Initialisiert die Toleranz mit den in diesem Datenknoten (basis/data) gefundenen Daten.
    /// </summary>
    /// <param name="ADataNode">Der Datenknoten</param>
    /// <returns>OK wenn erfolgreich</returns>
    private ChannelResult InitializeNominalData(IXMLDOMNode ADataNode)
    {
      // A missing general data block fails the whole tolerance read.
      if (ADataNode == null)
      {
        Logger?.Error("Nominal data invalid or missing. {6CDC8D1A-73F8-4C34-AB1C-DAE3494A27E8}");
        return ChannelResult.CommandFailed;
      } // if

      ///* Transverse pressure angle at ref. point = α */
      _Tolerance.AlphaN = ADataNode.GetValue("pressure_angle", double.NaN).DegToRad();

      ///* Angle of action line = β */
      // Um nicht alle nachfolgenden Normen unterstützen zu müssen wird der Winkel stets als
      // Betrag angesehen ohne Vorzeichen (siehe S. 1030 (004) Fachartikel 2018-4)
      _Tolerance.Beta = Math.Abs(ADataNode.GetValue("helix_angle", double.NaN)).DegToRad();

      ///* Profile A and F modification = x */
      _Tolerance.AddendumModificationFactor = ADataNode.GetValue("addendum_modification", double.NaN);

      ///* Face width. W */
      _Tolerance.FaceWidth = ADataNode.GetValue("face_width", double.NaN);

      ///* External or internal gear. The cylindrical effect is different for an internal gear. */
      _Tolerance.IntExt = ADataNode.GetValue("design_type", "external").TryConvertToIntExt(TInternalExternal.External, null);

      ///* Axial module. mx */
      // z.B. bei STIRNRAEDER_SCHRAEGVERZAHNT_MODUL_MT
      _Tolerance.AxialModule = ADataNode.GetValue("axial_module", double.NaN);

      ///* Normal module. mn */
      // z.B. bei STIRNRAEDER_SCHRAEGVERZAHNT
      _Tolerance.NormalModule = ADataNode.GetValue("normal_module", double.NaN);

      ///* Root diameter. Df */
      _Tolerance.RootDiameter = ADataNode.GetValue("root_diameter", double.NaN);

      ///* Number of Teeth. z (also called N in other standards) */
      _Tolerance.Teeth = (int)Math.Round(ADataNode.GetValue("number_of_teeth", (double)int.MaxValue));

      ///* Number of threads. z */
      _Tolerance.Threads = (int)Math.Round(ADataNode.GetValue("threads", (double)int.MaxValue));

      ///* Tip diameter at gear. Da */
      _Tolerance.TipDiameter = ADataNode.GetValue("tip_diameter", double.NaN);

      ///* Reference diameter at ring gear */
      // Reference Diameter at Ring Gear. Da bezieht sich bei der Zahnhöhenberechnung auf diesen
      // Wert, bspw. bei Innenverzahnung.
      _Tolerance.ReferenceDiameter = ADataNode.GetValue("reference_diameter", double.NaN);

      return ChannelResult.NoError;
    } // InitializeNominalData


    /// <summary>
    /// Berechnet zusätzliche Nominaldaten. Das schrittweise Berechnen berücksichtigt den Fall
    /// dass einzelne Daten fehlen.
    /// </summary>
    /// <result>Always OK</result>
    private ChannelResult CalulateImplicitNominalData()
    {
      // http://www.mathecoach.at/formel.php?thema=harmonisch
      // Formel 2-4, S. 1030 (004) Fachartikel 2018-4

      // Formulare XML 8.2.12 Stirnräder Priority beim Berechnen der Verzahnungswinkel
      // 3=NORMAL_AXIAL_REFERENCE(reference_diameter, Module)
      // 4=NORMAL_AND_AXIAL_MODULE    3=Axial,Normal(Helix, Module)
      // 5=NORMAL_MODULE_HELIX        2=helix,Normal(c2,Module)
      // 6=NORMAL_MODULE_REFERENCE_DIAMETER 1=helix,Normal->Axial (c1, mn), c2, Normal(Helix, Module)
      // 7=AXIAL_MODULE_HELIX             0=helix,Axial(c2,0)
      // 8=REFERENCE_DIAMETER_HELIX       (-1)=reference(c1,c3), Axial->Normal(c1,0)
      // 9=TIP_DIAMETER_HELIX                 c3=helix,reference->Normal


      if (double.IsNaN(_Tolerance.Beta))
      {
        // 3 Axial,Normal(Helix, Module)
        _Tolerance.Beta = Math.Atan(_Tolerance.ReferenceDiameter / _Tolerance.Teeth / _Tolerance.AxialModule);
      } // if

      // Example: mn = 2 and beta = 30° give sin = 0.5, so mx = 2 / 0.5 = 4.
      if (double.IsNaN(_Tolerance.AxialModule))
      {
        // 1
        _Tolerance.AxialModule = _Tolerance.NormalModule / Math.Sin(Math.Abs(_Tolerance.Beta));
      } // if

      if (double.IsNaN(_Tolerance.NormalModule))
      {
        // 2 helix,Normal(c2,Module)
        _Tolerance.NormalModule = _Tolerance.AxialModule * Math.Sin(Math.Abs(_Tolerance.Beta));
      } // if

      // Example: mn = 3, z = 20, beta = 0 give 3 * 20 / cos 0 = 60. A value set by an earlier call
      // on the same tolerance is kept.
      if (double.IsNaN(_Tolerance.PitchDiameter))
      {
        // 2
        _Tolerance.PitchDiameter = _Tolerance.NormalModule * _Tolerance.Teeth / Math.Cos(_Tolerance.Beta);
      } // if

      return ChannelResult.NoError;
    } // CalulateImplicitNominalData


    /// <summary>
    /// Liest die speziell am Ergebnisobjekt hinterlegten Nominaldaten aus,
    /// sofern sie an dieser Flanke besonders vorhanden sind. In der Kopfzeile
    /// sind (sofern vorhanden) die globalen Verzahnungsdaten definiert.
    /// Im Nominalblock hier stehen nochmal speziell die Nominalwerte, die an
    /// diesem Rad abweichen.
    /// Siehe zB 
    /// <stripes>
    ///    <Rechts>
    ///        <basics>
    ///            <!-- Basic data originating from the measurement CAD model -->
    ///            <data direction="left">
    ///                <pressure_angle unit="deg">20.000</pressure_angle>
    ///                <helix_angle unit="deg">-15.000</helix_angle>
    ///                <axial_module unit="mm">3.000</axial_module>
    ///            </data>
    ///    <Links>
    ///        <basics>
    ///            <!-- Basic data originating from the measurement CAD model -->
    ///            <data direction="right">
    ///                <pressure_angle unit="deg">20.000</pressure_angle>
    ///                <helix_angle unit="xsi:iNaN"/>
    ///                <normal_module unit="mm">2.600</normal_module>
    /// </summary>
    /// <param name="ADataNode">Der Datenknoten</param>
    /// <result>Immer OK</result>
    private ChannelResult ReadSpecificNominalData(IXMLDOMNode ADataNode)
    {
      // No flank block means no flank-specific overrides.
      if (ADataNode == null)
      {
        return ChannelResult.NoError;
      } // if

      double LValue = ADataNode.GetValue("pressure_angle", double.NaN).DegToRad();
      if (!double.IsNaN(LValue))
      {
        _Tolerance.AlphaN = LValue;
      } // if

      // The sign is discarded here as in InitializeNominalData, so -15° becomes 15°.
      LValue = Math.Abs(ADataNode.GetValue("helix_angle", double.NaN)).DegToRad();
      if (!double.IsNaN(LValue))
      {
        _Tolerance.Beta = LValue;
      } // if

      // The current value is passed as the default, so a missing element keeps it.
      _Tolerance.AxialModule = ADataNode.GetValue("axial_module", _Tolerance.AxialModule);

      _Tolerance.NormalModule = ADataNode.GetValue("normal_module", _Tolerance.NormalModule);

      return ChannelResult.NoError;
    } // ReadSpecificNominalData


    /// <summary>
    /// Liest die speziell am Ergebnisobjekt hinterlegten Zusatzdaten aus, in der Kopfzeile
    /// sind (sofern vorhanden) die globalen Verzahnungsdaten definiert.
    /// Im Additionalsblock hier stehen nochmal speziell die Additionalswerte, die an
    /// diesem Rad abweichen.
    /// Die Daten sind nach dem Aufruf zur Toleranzbestimmung vorhanden, ggf wurden sie dabei verändert.
    /// </summary>
    /// <param name="ADataNode">Der Datenknoten</param>
    /// <result>Immer OK</result>
    private ChannelResult ReadAdditionalData(IXMLDOMNode ADataNode)
    {
      if (double.IsNaN(_Tolerance.AxialModule))
      {
        _Tolerance.AxialModule = ADataNode.GetValue("axial_module", double.NaN);
      } // if

      if (double.IsNaN(_Tolerance.NormalModule))
      {
        _Tolerance.NormalModule = ADataNode.GetValue("normal_module", double.NaN);
      } // if

      // A pitch_diameter element overrides both the computed and any earlier value.
      _Tolerance.PitchDiameter = ADataNode.GetValue("pitch_diameter", _Tolerance.PitchDiameter);

      return ChannelResult.NoError;
    } // ReadAdditionalData


    /// <summary>
    /// Liest Abhängigkeiten der Toleranz aus der Task aus, speziell
    /// abhängig vom Task-Name (welle, bohrung...) abgelegte Optionen
    /// </summary>
    /// <param name="ATaskNode">Der Task zugeordnete XML-Knoten</param>
    /// <param name="AFeatureNode">Der Feature zugeordnete XML-Knoten</param>
    /// <returns>Ok wenn erfolgreich</returns>
    private ChannelResult ReadTaskTolerance(IXMLDOMNode ATaskNode, IXMLDOMNode AFeatureNode = null)
    {
      if (ATaskNode == null)
      {
        Logger?.Error("Task node not found!");
        return ChannelResult.CommandFailed;
      } // if

      if (_Tolerance == null)
      {
        Logger?.Error("Tolerance initialization failed!");
        return ChannelResult.CommandFailed;
      } // if

      // Missing options are read as NaN and int.MaxValue, which mark the value as not set.
      _Tolerance.ProbeDiameter = ATaskNode.GetValue("option[@name='diameter_of_pin']/@value", double.NaN);

      // The feature's 'teeth' option is consulted only when the task gives no no_of_teeth.
      _Tolerance.Sector = ATaskNode.GetValue("option[@name='no_of_teeth']/@value", int.MaxValue);
      if (AFeatureNode != null && _Tolerance.Sector == int.MaxValue)
      {
        _Tolerance.Sector = AFeatureNode.GetValue("option[@name='teeth']/@value", int.MaxValue);
      } // if

      // Für Fpz:
      _Tolerance.DesignFis = ATaskNode.GetFeatureNode("fis").GetValue("nominal/@value", double.NaN);

      return ChannelResult.NoError;
    } // ReadTaskTolerance


    /// <summary>
    /// Lädt die Toleranzgruppe _ToleranceGroup anhand der Einstellungen die im übergebnen Knoten stehen.
    /// _Tolerance muss existieren und initialisiert sein.
    /// </summary>
    /// <param name="AToleranceNode">Der Knoten aus dem die Daten genommen werden</param>
    /// <returns>OK wenn gefunden, NOTEXECUTED wenn nicht</returns>
    private ChannelResult LoadToleranceGroup(IXMLDOMNode AToleranceNode)
    {
      // Copies the tolerance node attributes into _Tolerance and selects the group by name.
      // Returns CommandFailed when no group matches.
      if (_Tolerance == null)
      {
        Logger?.Error("Tolerance initialization failed!");
        return ChannelResult.CommandFailed;
      } // if

      // Toleranznummer "Toleranzgruppe im Norm-String bestimmen"
      _Tolerance.Allowance = AToleranceNode.GetAttributeValue("allowance", string.Empty);
      _Tolerance.Diameter = AToleranceNode.GetAttributeValue("diameter", double.NaN);
      // Passungsart "FitType"
      _Tolerance.Fit = FitTypes.ConvertToFitType(AToleranceNode.GetAttributeValue("fit", "undefined"));
      // Nachbearbeitungsart "PostProcessing"
      _Tolerance.PostProcessing = PostProcessType.ConvertToPostProcessingType(AToleranceNode.GetAttributeValue("post_processing", "undefined"));
      // Herstellungsart "Processing"
      _Tolerance.Processing = ProductionProcessType.ConvertToProcessingType(AToleranceNode.GetAttributeValue("processing", "undefined"));
      // "Reference diameter - ref. point - Bezugsdurchmesser - loc. of evaluation dia."
      _Tolerance.ReferenceDiameter = AToleranceNode.GetAttributeValue("reference_diameter", double.NaN);
      // "Tolerance Diameter - rel. point - Toleranzdurchmesser - loc. of tolerance dia."
      _Tolerance.ToleranceDiameter = AToleranceNode.GetAttributeValue("tolerance_diameter", double.NaN);
      string LGroupName = AToleranceNode.GetAttributeValue("name", string.Empty);

      _ToleranceGroup = null;
      // The first group with an exactly equal name is used.
      var LFoundGroup = _Tolerance.GetGroups()?.Where(group => group.Name == LGroupName);
      if (LFoundGroup != null && LFoundGroup.Count() > 0)
      {
        _ToleranceGroup = LFoundGroup.FirstOrDefault();
      } // if

      if (_ToleranceGroup == null)
      {
        return ChannelResult.CommandFailed;
      } // if

      return ChannelResult.NoError;
    } // LoadToleranceGroup


    /// <summary>
    /// Hauptroutine für den Qualitätscheck.
    /// ACHTUNG Die NX_UI - Routine NX_Run_Channel_Quality(WorkpieceID As STRING, AQualityGroup As INTEGER) As INTEGER
    /// hat einen aehnlicheren Ablauf
    /// </summary>
    /// <param name="AWorkpiece">Das Messling</param>
    /// <returns>Kanalstatus</returns>
    private ChannelResult Grade(IWorkpieceNX AWorkpiece)
    {
      // Holds the result of the previous feature. It is merged at the start of the next iteration
      // and once after the loop, so the last feature also counts.
      ChannelResult LIntermediateResult = ChannelResult.NoError;

      ChannelResult LResult = InitializeBasicTolerance(AWorkpiece, out IXMLDOMNode LNominalsNode, out IXMLDOMNode LAdditionalsNode);
      if (LResult.IsNotOK())
      {
        return LResult;
      } // if

      // Every element under results that has a feature child. The tolerance is re-read for each
      // one because direction-specific data changes it.
      foreach (IXMLDOMNode LResultObjectNode in AWorkpiece.DataStore.GetNodes("//results/*[feature]"))
      {
        LResult |= ReadResultObjectTolerance(LResultObjectNode, LNominalsNode, LAdditionalsNode);

        IList<IXMLDOMNode> LAllDefResultActualsNodes = LResultObjectNode.GetNodes("feature[@tid]");
        for (int ii = 0; ii < LAllDefResultActualsNodes.Count; ii++)
        {
          LResult |= LIntermediateResult;
          LIntermediateResult = ChannelResult.NoError;
          IXMLDOMNode LFeatureNode = LAllDefResultActualsNodes[ii].GetFeatureNodeByResultNode();

          // A feature without an 'enabled' attribute counts as enabled.
          if (LFeatureNode != null && LFeatureNode.GetAttributeValue("enabled", true))
          {
            LIntermediateResult = ReadTaskTolerance(LAllDefResultActualsNodes[ii].GetTaskNodeByResultNode(), LFeatureNode);
            if (!LIntermediateResult.IsNotOK())
            {
              IXMLDOMNode LToleranceNode = LFeatureNode.GetNode("quality");
              string LQualityGroupName = LToleranceNode.
                WhereIsEnabled().
                GetAttributeValue("standard_id", "");
              // A feature without a standard_id is skipped without a message.
              if (!string.IsNullOrWhiteSpace(LQualityGroupName))
              {
                string LFeatureName = LFeatureNode.GetAttributeValue("name", "");
                IXMLDOMNode LQualityNode = LFeatureNode.GetQualityStandardNode();
                if (LQualityNode == null)
                {
                  Logger?.Warn($"Quality group node not found for feature '{LFeatureName}'!");
                  LIntermediateResult = ChannelResult.CommandFailed;
                } // if
                else if ((LIntermediateResult = LoadToleranceGroup(LQualityNode)).IsNotOK())
                {
                  Logger?.Warn($"Quality group '{LQualityNode.GetAttributeValue("name", "")}' not found for feature '{LFeatureName}'!");
                } // else if
                else
                {
                  LIntermediateResult = GradeAttribNX(LAllDefResultActualsNodes[ii], LFeatureNode);
                } // else
              }
            }
          }
        } // for
      } // foreach
      LResult |= LIntermediateResult;
      // Collected qualities are written even when some features failed.
      LResult |= WriteCollectedQualities(AWorkpiece);

      return LResult;
    } // Grade


    /// <summary>
    /// Grades one result against the selected tolerance group. Grade passes the feature node as
    /// ATaskNode.
    /// </summary>
    private ChannelResult GradeAttribNX(IXMLDOMNode AResultNode, IXMLDOMNode ATaskNode)
    {
      if (AResultNode == null || _ToleranceGroup == null || ATaskNode == null)
      {
        Logger?.Warn("Quality data invalid!");
        return ChannelResult.CommandFailed;
      } // if

      bool LGradeOnlyCharacteristicValues = AResultNode.GetFeatureNodeByResultNode().GetOption("grade_only_characteristic_values", false);

      string LFeatureName = GetToleranceFeatureName(AResultNode);

      // Only the first feature with a matching name is used further down.
      IEnumerable<GalreriaToleranceFeature> LToleranceFeatures = _ToleranceGroup.GetFeatures().Where(f => f.Name == LFeatureName);
      if (LToleranceFeatures == null || LToleranceFeatures.Count() == 0)
      {
        return ChannelResult.NoError;
      } // if

      // Results with an angle attribute are not graded and count as success.
      string LAngleValue = AResultNode.GetAttributeValue("angle", string.Empty);
      if (!string.IsNullOrEmpty(LAngleValue))
      {
        // '<result type="Da" angle="left">
        // '  <value/>
        // '</result>
        Logger?.Debug($"Feature '{LFeatureName}' has format '{LAngleValue}' which is not yet quality supported.");
        return ChannelResult.NoError;
      } // if

      string LNominalClassName = ATaskNode.GetValue("quality/@class", "");
      // Without a nominal value the deviation equals the measured value.
      double LNominalValue = ATaskNode.GetValue("nominal/@value", 0.0);

      GalreriaToleranceClass LActualClass = null;

      bool LIsOutOfQuality = false;

      GalreriaToleranceClass LWorstClass = null;
      bool LConsolidatedIsOutOfQuality = false;

      // Einzelwert
      if (AResultNode.HasAttribute("value"))
      {
        // Example: value 305.1 with nominal 305.0 gives a deviation of 0.1.
        double LValueX = AResultNode.GetAttributeValue("value", double.NaN) - LNominalValue;
        if (double.IsNaN(LValueX))
        {
          return ChannelResult.NoError;
        } // if

        GalreriaToleranceError LGradeError = LToleranceFeatures.
          FirstOrDefault().
          Grade(LValueX, LNominalClassName, out LWorstClass, out LConsolidatedIsOutOfQuality);

        // ToleranceFeatureNotFound is treated like Success. ToleranceClassNotFound ends without
        // writing anything. Any other error is written to the result and fails the call.
        switch (LGradeError)
        {
          case GalreriaToleranceError.Success:
          case GalreriaToleranceError.ToleranceFeatureNotFound:
            // Ergebnis übernehmen, Errorcoding im Attribut
            break;
          case GalreriaToleranceError.ToleranceClassNotFound:
            return ChannelResult.NoError;
          // Fehler anzeigen  und Ergebnis nicht übernehmen
          default:
            AResultNode.SetAttributeValue("ooQ_errror", LGradeError.ToString());
            Logger?.Error($"Error on grade: {LGradeError}");
            return ChannelResult.CommandFailed;
        }
      } // if value
      else
      {
        // With several values, the worst class found is the one with the highest Index.
        IList<IXMLDOMNode> LAllValuesNodes = AResultNode.GetNodes("values");
        if (LAllValuesNodes.Count <= 0)
        {
          // Erstmal keine Warnung
          return ChannelResult.NoError;
        } // if

        // Liste von Werten ('<values> <value/>... <value/> <value/></values>')
        // SzMzLin
        // z.B. '<result type="D_xBmuLmu">
        //   <values caption="diameter measuring span">
        //     <value caption="mean value " characteristic="BmuLmu_mean" unit="mm">305.09997</value>
        //     <value caption="mean straightness deviation - mean value " characteristic="BmuLmu_mean_lin">-19.8224</value>
        //     <value caption="mean straightness deviation " characteristic="BmuLmu_lin" unit="mm">-110.36150</value>
        //     <value caption="mean straightness deviation location of ..." characteristic="BmuLmu_lin_pos">-26.38</value>
        //     <value caption="progressive tolerance" characteristic="BmuLmu_lin_range" unit="mm">1959.99084</value>
        //     <value caption="standard deviation" characteristic="BmuLmu_sdev" unit="mm">31.47812</value>
        //     <value caption="range" characteristic="BmuLmu_range" unit="mm">81.51999</value>
        //   </values>
        // '</result>
        // '
        // '  <result type="D">
        // '   <values caption="tip diameter"> (Da)
        // '     <value angle="left">3941.4300</value>
        // '     <value angle="right">3941.5100</value>
        // '     <value caption="progressive tolerance" characteristic="da_Rta">309.654</value>
        // '     <value caption="total radial runout" characteristic="da_Rta_Rou">217.320</value>
        // '     <value caption="mean diameter" characteristic="da_Rta_Dm">3932.550</value>
        // '   </values>
        // ' </result>
        //
        // 'Kann es auch mehr compexe Strukturen geben
        // '

        // hier auch Mittelwerte innerhalb von <values>
        foreach (IXMLDOMNode LValues in LAllValuesNodes)
        {
          foreach (IXMLDOMNode LChildNodes in LValues.GetNodes("value"))
          {
            // With grade_only_characteristic_values set, values without a characteristic attribute
            // (for example the left and right angle values) are skipped.
            if (!LGradeOnlyCharacteristicValues || LChildNodes.HasAttribute("characteristic"))
            {
              GradeSubNode(LChildNodes, LToleranceFeatures.FirstOrDefault(), LNominalClassName, LNominalValue, out LActualClass, out LIsOutOfQuality);
              LConsolidatedIsOutOfQuality |= LIsOutOfQuality;
              // A higher Index counts as worse. Example: classes with index 5 and 7 leave 7 as the
              // worst.
              if (LActualClass != null && (LWorstClass == null || LWorstClass.Index < LActualClass.Index))
              {
                LWorstClass = LActualClass;
              } // if
            } // if
          } // foreach
        } // foreach
        // No gradable value: nothing is collected or written for this result.
        if (LWorstClass == null)
        {
          return ChannelResult.NoError;
        } // if
      } // else

      string LError = AResultNode.GetAttributeValue("error", "");
      // Collected before the result attributes are written, and regardless of the error text.
      CollectQuality(AResultNode, LToleranceFeatures.FirstOrDefault(), LWorstClass, LConsolidatedIsOutOfQuality, LError);

      //Set OutOfQuality-Flag
      if (!string.IsNullOrWhiteSpace(LError))
      {
        AResultNode.SetAttributeValue("ooQ_errror", "error");
      } // if
      else if (!string.IsNullOrWhiteSpace(LNominalClassName))
      {
        // ooQ is written only when a nominal class is given and no error is recorded.
        AResultNode.SetAttributeValue("ooQ", LConsolidatedIsOutOfQuality);
      } // else if

      // If is not quality grade given or out of quality category
      if (LConsolidatedIsOutOfQuality && (LNominalClassName == LWorstClass.Name))
      {
        return ChannelResult.NoError;
      } // if

      AResultNode.SetAttributeValue("quality", LWorstClass.Name);
      return ChannelResult.NoError;
    } // GradeAttribNX


    /// <summary>
    /// Grades one value element by its own text, with the same rules as the single-value path in
    /// GradeAttribNX.
    /// </summary>
    private ChannelResult GradeSubNode(IXMLDOMNode AResultSubNode,
                                       GalreriaToleranceFeature AFeature,
                                       string ANominalClassName,
                                       double ANominalValue,
                                       out GalreriaToleranceClass AActualClass,
                                       out bool AIsOutOfQuality)
    {
      AIsOutOfQuality = false;
      double LValueX;
      AActualClass = null;

      LValueX = AResultSubNode.GetValue2(double.NaN) - ANominalValue;
      if (double.IsNaN(LValueX))
      {
        return ChannelResult.NoError;
      } // if

      GalreriaToleranceError LError = AFeature.Grade(LValueX, ANominalClassName, out AActualClass, out AIsOutOfQuality);

      switch (LError)
      {
        case GalreriaToleranceError.Success:
        case GalreriaToleranceError.ToleranceFeatureNotFound:
          if (!string.IsNullOrWhiteSpace(ANominalClassName))
          {
            AResultSubNode.SetAttributeValue("ooQ", AIsOutOfQuality);
          } // if

          // If is not quality grade given or out of quality category
          if (!AIsOutOfQuality || (ANominalClassName != AActualClass.Name))
          {
            AResultSubNode.SetAttributeValue("quality", AActualClass.Name);
          } // if
          // Ergebnis übernehmen, Errorcoding im Attribut
          return ChannelResult.NoError;
        case GalreriaToleranceError.ToleranceClassNotFound:
          return ChannelResult.NoError;
        // Fehler anzeigen  und Ergebnis nicht übernehmen
        default:
          Logger?.Error($"Error on grade: {LError}");
          return ChannelResult.CommandFailed;
      }
    } // GradeSubNode


    /// <summary>
    /// Merges one graded result into _OverallQualities. The key is feature type and name, parent
    /// direction, task id, group name and parent element name. A match keeps the higher-index class
    /// and ORs the out-of-quality flag.
    /// </summary>
    private ChannelResult CollectQuality(IXMLDOMNode AResultNode, GalreriaToleranceFeature AToleranceFeature, GalreriaToleranceClass AQualityClass, bool AIsOutOfQuality, string error)
    {
      string LDirection = AResultNode.parentNode.GetAttributeValue("direction", "");

      // A missing tid becomes int.MinValue, and all such results share that key value.
      int LTaskID = AResultNode.GetAttributeValue("tid", int.MinValue);
      string LPOTName = AResultNode.parentNode.GetNodeName();

      // Bestehende Quality-Features raussuchen, die die gleichen Eigenschaften haben (Typ & Name,
      // Direction, TaskID und PointObjectTypeName; siehe Klasse OverallQuality).
      // Dann eins davon nehmen und das QualityClass-Feature verändern
      // Ansonsten das neue Quality-Feature hinzufügen.
      IEnumerable<OverallQuality> LOQs =
          from q in _OverallQualities
          where q.Feature.Type == AToleranceFeature.Type &&
                  q.Feature.Name == AToleranceFeature.Name &&
                  q.Direction == LDirection &&
                  q.TaskID == LTaskID &&
                  q.QualityGroupName == _ToleranceGroup.Name &&
                  q.PointObjectTypeName == LPOTName
          select q;

      OverallQuality LOQ;

      if (LOQs == null || LOQs.Count() == 0)
      {
        LOQ = new OverallQuality(AToleranceFeature, LDirection, LTaskID, _ToleranceGroup.Name, AQualityClass, AIsOutOfQuality, LPOTName);
      } // if
      else
      {
        // Nicht zweimal mit mehreren Impl notwendig
        LOQ = LOQs.First();
        // The entry is replaced rather than changed, so a merged entry moves to the end of the
        // list.
        _OverallQualities.Remove(LOQ);

        GalreriaToleranceClass LNewClass = LOQ.QualityClass;
        if (LNewClass.Index < AQualityClass.Index)
        {
          LNewClass = AQualityClass;
        } // if
        bool LOoQNew = LOQ.OoQ | AIsOutOfQuality;

        LOQ = new OverallQuality(AToleranceFeature, LDirection, LTaskID, _ToleranceGroup.Name, LNewClass, LOoQNew, LPOTName);
      } // else

      // The error text of the latest merge replaces any earlier one.
      LOQ.Error = error;

      _OverallQualities.Add(LOQ);

      return ChannelResult.NoError;
    } // CollectQuality


    private ChannelResult WriteCollectedQualities(IWorkpieceNX AWorkpiece)
    {
      IXMLDOMNode LQualityNode = AWorkpiece.ResultsNode.GetNodeExt("quality", true, true);

      // Die gesammelten OverallQualities ins Result schreiben (bisher immer nur mit der Bedingung
      // wenn ein klassifizierter Quality-Abweichungswert vorliegt
      // Durch die Methode wird sichergestellt, dass das vorhandene QualityNode umgeschrieben wird
      // und mehrere Write-Aufrufe problemlos aufrufbar sind!
      foreach (OverallQuality qi in _OverallQualities)
      {
        qi.Write(LQualityNode);
      } // foreach

      IXMLDOMNode LGlobalResultNode = AWorkpiece.ResultsNode.GetNodeExt("global_result", true, false);

      // True if any collected entry is out of quality; false for an empty list.
      bool LGlobalOoQ = _OverallQualities.Count(q => q.OoQ) > 0;
      if (_OverallQualities.Count(q => !string.IsNullOrWhiteSpace(q.Error)) > 0)
      {
        // Any collected entry with error text marks the global result as incomplete.
        LGlobalResultNode.SetAttributeValue("ooQ_errror", "incomplete");
      } // if
      LGlobalResultNode.SetAttributeValue("ooQ", LGlobalOoQ);

      return ChannelResult.NoError;
    } // WriteCollectedQualities


    private ChannelResult Info(IWorkpieceNX AWorkpiece, IXMLDOMDocument3 AInfo, string AParameter)
    {
      // The parameter must split into attribute, value and tolerance number; otherwise the call
      // returns UnknownCommand.
      if (!AParameter.SplitCommand(out string LAttribute, out string LValue, out string LToleranceNumber))
      {
        Logger?.Error($"Invalid format for channel info parameter '{AParameter}', execution cancelled. {{87AA4CFE-9586-463D-ABA3-8FE7AF4BFB12}}");
        return ChannelResult.UnknownCommand;
      } // if

      //http://support.microsoft.com/kb/214623/en-us
      IXMLDOMNode LHelpNode = AInfo.GetNode("channelinformation");
      if (LHelpNode == null)
      {
        return ChannelResult.CommandFailed_InvalidInformationDoc;
      } // if

      // export-Knoten erzeugen falls nicht vorhanden und füllen
      //		'<channelinformation>
      //      '  <channel name="galreriaChannelQualityTolerance"> 'oder -quality -report, -result
      //		'   <export name="export3d" path="SamPath"/>
      //        '   <foo..../>
      //      '  (ggf. Fehlercodierung)
      //      '</channelinformation>

      IXMLDOMElement LCommandNode = LHelpNode.GetNodeExt($"channel[@name='{Name}']", true, false).AddElement("command");
      LCommandNode.SetAttributeValue("name", $"Info {LAttribute} {LToleranceNumber}");

      // Only the attribute is compared case-insensitively. DoPrepareCommand lowercases just the
      // command type here.
      switch (LAttribute.ToLower())
      {
        case "tolerancegroups":
          return GetInfoGroups(LCommandNode, LToleranceNumber);
        case "classes":
          return GetInfoClasses(AWorkpiece, LCommandNode, LToleranceNumber);
        case "fit":
          return GetInfoFits(LCommandNode, LToleranceNumber);
        case "processing":
          return GetInfoProcessings(LCommandNode, LToleranceNumber);
        case "postprocessing":
          return GetInfoPostProcessings(LCommandNode, LToleranceNumber);
        case "allowance":
          return GetInfoAllowances(AWorkpiece, LCommandNode, LToleranceNumber);
        default:
          Logger?.Error($"Unknown attribute '{LAttribute}'!");
          break;
      }

      return ChannelResult.UnknownCommand;
    } // Info


    /// <summary>
    /// Erzeugen einer Tabelle mit Übersicht der Toleranzgruppen in der angegebenen Norm
    /// </summary>
    /// <param name="AInfo">Der Info-Knoten</param>
    /// <param name="AModel">Der Toleranztyp als sprechender Name (z.B. Gear)</param>
    /// <returns>Ok wenn erfolgreich</returns>
    private ChannelResult GetInfoGroups(IXMLDOMNode AInfo, string AModel)
    {
      if (!ToleranceType.TryConvertToToleranceType(AModel, out GalreriaToleranceType LType))
      {
        Logger?.Error($"Unknown tolerance type '{AModel}'!");
        return ChannelResult.CommandFailed;
      } // if

      // Replaces _Tolerance with one for the requested model, independent of the workpiece.
      _Tolerance = new GalreriaTolerance(LType, Logger?.MakeContext("galreriaLibraryTolerance"));

      IList<GalreriaToleranceGroup> LToleranceGroups =
          _Tolerance.GetGroups();

      IXMLDOMElement LGroupParentNode = AInfo.AddElement("tolerancegroups");

      foreach (GalreriaToleranceGroup LToleranceGroup in LToleranceGroups)
      {
        IXMLDOMElement LGroupNode = LGroupParentNode.AddElement("tolerancegroup");
        LGroupNode.SetAttributeValue("quality_standard", LToleranceGroup.Name);
      } // foreach

      return ChannelResult.NoError;
    } // GetInfoGroups


    /// <summary>
    /// Erzeugen einer Tabelle mit Übersicht der Abweichungsklassen der Toleranzgruppe einer Norm
    /// </summary>
    /// <param name="AInfo">Der Info-Knoten</param>
    /// <param name="AToleranceGroup">Die Name der Toleranzgruppe (im Sinne von nicht abgekürzter Bezeichnung)</param>
    /// <returns>Ok wenn erfolgreich</returns>
    private ChannelResult GetInfoClasses(IWorkpieceNX AWorkpiece, IXMLDOMNode AInfo, string AToleranceGroup)
    {
      // Uses the workpiece's global tolerance, so class limits follow its nominal data.
      ChannelResult LIntermediateResult = InitializeBasicTolerance(AWorkpiece, out IXMLDOMNode LNominalsNode, out IXMLDOMNode LAdditionalsNode);
      if (LIntermediateResult.IsNotOK())
      {
        return LIntermediateResult;
      } // if

      // null selects the global tolerance; the returned status is not checked.
      ReadResultObjectTolerance(null, LNominalsNode, LAdditionalsNode);

      IXMLDOMElement LToleranceNode = PrepareToleranceGroupInfo(AInfo, AToleranceGroup);

      //sonstige Fehler
      foreach (GalreriaToleranceFeature LToleranceFeature in _ToleranceGroup.GetFeatures())
      {
        List<Tuple<int, double>> LSectorsAndProbes = GetSectorsAndProbes(AWorkpiece, LToleranceFeature);
        foreach (var LSectorAndProbe in LSectorsAndProbes)
        {
          // The placeholder pair (int.MaxValue, NaN) is listed only when it is the sole entry.
          // Example: {(MaxValue, NaN), (3, NaN)} outputs only k = 3.
          if (LSectorAndProbe.Item1 == int.MaxValue && double.IsNaN(LSectorAndProbe.Item2) &&
              LSectorsAndProbes.Count > 1)
          {
            continue; // nicht bereits vorhandene (Typ,int.MaxValue, NaN) als überflüssige Ausage anzeigen 
          } // if
          // Set before TryGetClasses so the class limits reflect this span and pin diameter.
          _Tolerance.Sector = LSectorAndProbe.Item1;
          _Tolerance.ProbeDiameter = LSectorAndProbe.Item2;

          IXMLDOMElement LFeatureNode = LToleranceNode.AddElement("feature");
          LFeatureNode.SetAttributeValue("name", LToleranceFeature.Name);
          if (LSectorAndProbe.Item1 != int.MaxValue)
          {
            LFeatureNode.SetAttributeValue("teethspan_k", LSectorAndProbe.Item1);
          } // if

          if (!double.IsNaN(LSectorAndProbe.Item2))
          {
            LFeatureNode.SetAttributeValue("diameter_of_pin", LSectorAndProbe.Item2);
          } // if

          GalreriaToleranceError LError = LToleranceFeature.TryGetClasses(out IList<GalreriaToleranceClass> LClasses);
          if (LError != GalreriaToleranceError.Success)
          {
            //error
            LFeatureNode.AddElement("error").SetAttributeValue("type", LError.ToString());
            // The first feature error ends the whole info command; nodes already added stay in the
            // document.
            return ChannelResult.CommandFailed;
          } // if

          foreach (GalreriaToleranceClass LClass in LClasses)
          {
            IXMLDOMElement LClassNode = LFeatureNode.AddElement("class");
            LClassNode.SetAttributeValue("id", LClass.Name);
            LClassNode.SetAttributeValue("index", LClass.Index);
            LClassNode.SetAttributeValue("max", LClass.MaxValue);
            LClassNode.SetAttributeValue("min", LClass.MinValue);
          } // foreach
        } // foreach
      } // foreach

      return ChannelResult.NoError;
    } // GetInfoClasses


    /// <summary>
    /// Erzeugen einer Tabelle mit Übersicht der erlaubten Passungen der Toleranzgruppe einer Norm
    /// </summary>
    /// <param name="AInfo">Der Info-Knoten</param>
    /// <param name="AToleranceGroup">Die Name der Toleranzgruppe (im Sinne von nicht abgekürzter Bezeichnung)</param>
    /// <returns>Ok wenn erfolgreich</returns>
    private ChannelResult GetInfoFits(IXMLDOMNode AInfo, string AToleranceGroup)
    {
      // Diesmal nicht die globale Toleranz, hier wird die allgemeine
      // Toleranzgruppe gebraucht.
      _Tolerance = new GalreriaTolerance(GalreriaToleranceType.All, Logger?.MakeContext("galreriaLibraryTolerance"));

      IXMLDOMElement LToleranceNode = PrepareToleranceGroupInfo(AInfo, AToleranceGroup);

      // FitType
      IList<GalreriaFitTypes> LFits = _ToleranceGroup.GetFitTypes();

      IXMLDOMElement LNode = LToleranceNode.AddElement("fit_types");
      foreach (GalreriaFitTypes LFit in LFits)
      {
        IXMLDOMElement LFitNode = LNode.AddElement("fit");
        LFitNode.SetAttributeValue("name", FitTypes.ConvertToString(LFit));
      } // foreach
      return ChannelResult.NoError;
    } // GetInfoFits


    /// <summary>
    /// Erzeugen einer Tabelle mit Übersicht über die erlaubten Bestellungsarten  der
    /// Toleranzgruppe einer Norm
    /// </summary>
    /// <param name="AInfo">Der Info-Knoten</param>
    /// <param name="AToleranceGroup">Die Name der Toleranzgruppe (im Sinne von nicht abgekürzter Bezeichnung)</param>
    /// <returns>Ok wenn erfolgreich</returns>
    private ChannelResult GetInfoProcessings(IXMLDOMNode AInfo, string AToleranceGroup)
    {
      // Diesmal nicht die globale Toleranz, hier wird die allgemeine
      // Toleranzgruppe gebraucht.
      _Tolerance = new GalreriaTolerance(GalreriaToleranceType.All, Logger?.MakeContext("galreriaLibraryTolerance"));

      IXMLDOMElement LToleranceNode = PrepareToleranceGroupInfo(AInfo, AToleranceGroup);

      // Herstellungsart/production process
      IList<GalreriaProductionProcessType> LProcessings = _ToleranceGroup.GetProcessingTypes();

      IXMLDOMElement LNode = LToleranceNode.AddElement("processing_types");
      foreach (GalreriaProductionProcessType LProcessing in LProcessings)
      {
        IXMLDOMElement LProcessingNode = LNode.AddElement("processing");
        LProcessingNode.SetAttributeValue("name", ProductionProcessType.ConvertToString(LProcessing));
      } // foreach

      return ChannelResult.NoError;
    } // GetInfoProcessings


    /// <summary>
    /// Erzeugen einer Tabelle mit Übersicht über die erlaubten Nachbearbeitungsarten der
    /// Toleranzgruppe einer Norm
    /// </summary>
    /// <param name="AInfo">Der Info-Knoten</param>
    /// <param name="AToleranceGroup">Die Name der Toleranzgruppe (im Sinne von nicht abgekürzter Bezeichnung)</param>
    /// <returns>Ok wenn erfolgreich</returns>
    private ChannelResult GetInfoPostProcessings(IXMLDOMNode AInfo, string AToleranceGroup)
    {
      // Diesmal nicht die globale Toleranz, hier wird die allgemeine
      // Toleranzgruppe gebraucht.
      _Tolerance = new GalreriaTolerance(GalreriaToleranceType.All, Logger?.MakeContext("galreriaLibraryTolerance"));

      IXMLDOMElement LToleranceNode = PrepareToleranceGroupInfo(AInfo, AToleranceGroup);

      // Nachbearbeitungsart/PostProcessType
      IList<GalreriaPostProcessType> LProcessings = _ToleranceGroup.GetPostProcessingTypes();

      IXMLDOMElement LNode = LToleranceNode.AddElement("postprocessing_types");
      foreach (GalreriaPostProcessType LProcessing in LProcessings)
      {
        IXMLDOMElement LProcessingNode = LNode.AddElement("postprocessing");
        LProcessingNode.SetAttributeValue("name", PostProcessType.ConvertToString(LProcessing));
      } // foreach

      return ChannelResult.NoError;
    } // GetInfoPostProcessings


    /// <summary>
    /// Erzeugen einer Tabelle mit Übersicht der erlaubten Qualitätsklassennummern der
    /// Toleranzgruppe einer Norm
    /// </summary>
    /// <param name="AInfo">Der Info-Knoten</param>
    /// <param name="AToleranceGroup">Die Name der Toleranzgruppe (im Sinne von nicht abgekürzter Bezeichnung)</param>
    /// <returns>Ok wenn erfolgreich</returns>
    private ChannelResult GetInfoAllowances(IWorkpieceNX AWorkpiece, IXMLDOMNode AInfo, string AToleranceGroup)
    {
      ChannelResult LIntermediateResult = InitializeBasicTolerance(AWorkpiece, out IXMLDOMNode LNominalsNode, out IXMLDOMNode LAdditionalsNode);
      if (LIntermediateResult.IsNotOK())
      {
        return LIntermediateResult;
      } // if

      ReadResultObjectTolerance(null, LNominalsNode, LAdditionalsNode);

      IXMLDOMElement LToleranceNode = PrepareToleranceGroupInfo(AInfo, AToleranceGroup);

      // Abweichungszahl
      IList<string> LAllowances = _ToleranceGroup.GetAllowances();

      IXMLDOMElement LAllowancesNode = LToleranceNode.AddElement("allowances");
      foreach (string LAllowance in LAllowances)
      {
        IXMLDOMElement LAllowanceNode = LAllowancesNode.AddElement("allowance");
        LAllowanceNode.SetAttributeValue("id", LAllowance);
      } // foreach
      return ChannelResult.NoError;
    } // GetInfoAllowances


    /// <summary>
    /// Vorbereiten der Ausgabe von Toleranzgruppen-Infos: Erzeugt den Grundknoten und
    /// setzt die Toleranzgruppe
    /// </summary>
    /// <param name="AInfo">Der Infoknoten</param>
    /// <param name="AToleranceGroup">Der Name der Toleranzgruppe (im Sinne von nicht abgekürzter Bezeichnung)</param>
    /// <returns>Der erzeugte Knoten für weitere Ergebnisse</returns>
    private IXMLDOMElement PrepareToleranceGroupInfo(IXMLDOMNode AInfo, string AToleranceGroup)
    {
      IXMLDOMElement LToleranceNode = AInfo.AddElement("tolerancegroups").AddElement("tolerancegroup");
      LToleranceNode.SetAttributeValue("quality_standard", AToleranceGroup);
      // First throws InvalidOperationException when no group has this name.
      _ToleranceGroup = _Tolerance.GetGroups().First(t => t.Name == AToleranceGroup);
      return LToleranceNode;
    } // PrepareToleranceGroupInfo


    /// <summary>
    /// Finden der im Task verwendeten Kopfteilungsabstände
    /// </summary>
    /// <param name="AWorkpiece">Das Messling, in welchem sich der Task befindet</param>
    /// <param name="feature">Die aktuelle Merkmalsart, nachdem untersucht wird</param>
    /// <returns>Liste von Zeigerpaaren auf Teilungsabstände (ganzzahlig) und Stiftdurchmesser</returns>
    private List<Tuple<int, double>> GetSectorsAndProbes(IWorkpieceNX AWorkpiece, GalreriaToleranceFeature feature)
    {
      // Features are matched by their type attribute against the tolerance feature name.
      IList<IXMLDOMNode> LAllResultActualsNodes = AWorkpiece.DataStore.GetNodes($"//feature[@type='{feature.Name}']");
      // Always starts with the placeholder pair (int.MaxValue, NaN).
      List<Tuple<int, double>> LSectorAndProbe = new List<Tuple<int, double>>
            {
                { new Tuple<int, double>(int.MaxValue, double.NaN) }
            };
      foreach (IXMLDOMNode LResultNode in LAllResultActualsNodes)
      {
        // no_of_teeth on the parent wins; otherwise 'teeth' on the node itself; otherwise
        // int.MaxValue.
        int LItemSector = LResultNode.GetParentNode().GetOption("no_of_teeth", LResultNode.GetOption("teeth", int.MaxValue));
        double LItemProbe = LResultNode.GetParentNode().GetOption("diameter_of_pin", double.NaN);
        LSectorAndProbe.Add(new Tuple<int, double>(LItemSector, LItemProbe));
      } // foreach

      // Tuple equality treats NaN as equal to NaN, so repeated placeholder pairs collapse into
      // one.
      return LSectorAndProbe.Distinct().ToList();
    } // GetSectorsAndProbes


    /// <summary>
    /// Finden der aktuell verwendeten Merkmalsklasse im Toleranzknoten für die Auswertung
    /// </summary>
    /// <param name="AResultNode">Der Knoten mit den Messergebnissen aller Merkmalsklassen</param>
    /// <returns>Name der aktuell verwendeten Merkmalsklasse im Toleranzknoten für die Auswertung</returns>
    private static string GetToleranceFeatureName(IXMLDOMNode AResultNode)
    {
      // Maps the result type to the tolerance feature name. D-types become Da or Df by the parent
      // direction; any other direction keeps the type unchanged.
      string LResult = AResultNode.GetAttributeValue("type", "");


      // specials
      switch (LResult)
      {
        case "D":
        case "D_mean":
        case "D_x":
          switch (AResultNode.GetParentNode().GetAttributeValue("direction", ""))
          {
            case "tip":
              LResult = "Da";
              break;
            case "root":
              LResult = "Df";
              break;
          }
          break;
        case "FpzN":
          LResult = "Fpz";
          break;
        case "variation_fHalpha":
          LResult = "varfHalpha";
          break;
        case "variation_fHbeta":
          LResult = "varfHbeta";
          break;
        default:
          break;
      }

      return LResult;
    } // GetToleranceFeatureName


    /// <summary>
    /// Only the type is lowercased; the parameter keeps its casing.
    /// </summary>
    protected override void DoPrepareCommand(ref string ACommandType, ref string ACommandName, ref string ACommandParameter)
    {
      ACommandType = ACommandType.ToLowerInvariant();
    } // DoPrepareCommand


    protected override ChannelResult DoExecuteCommand(string ACommandType,
                                                      string ACommandParameter,
                                                      IStructureNX AStructure,
                                                      IXMLDOMDocument3 AInfo,
                                                      ICallbackNX ACallback)
    {
      switch (ACommandType)
      {
        case "grade":
          return Grade(AStructure as IWorkpieceNX);
        case "info":
          return Info(AStructure as IWorkpieceNX, AInfo, ACommandParameter);
        case "get":
          // Ordinal and case-sensitive, so only exactly "title" matches.
          if (ACommandParameter.Equals("title"))
          {
            AInfo.SetValue($"channelinfo/channel[@name='{Name}']/command[@name='get title']/title", Services.
              GetService<TLanguageContext>("UI-Language").
              GetString(270101, "InvoluteNX quality"));
            return ChannelResult.NoError;
          }
          break;
      } // switch

      return ChannelResult.UnknownCommand;
    } // DoExecuteCommand

    #region Dispose
    /// <summary>
    /// The tolerance is disposed only on an explicit Dispose. The list is cleared in either case,
    /// and the Disposed flag makes repeated calls do nothing.
    /// </summary>
    protected virtual void Dispose(bool ADisposing)
    {
      if (!Disposed)
      {
        if (ADisposing)
        {
          (_Tolerance as IDisposable)?.Dispose();
        }
        _OverallQualities.Clear();
        Disposed = true;
      }
    } // Dispose
    public void Dispose()
    {
      Dispose(true);
    }
    #endregion
    #endregion
  }
}
