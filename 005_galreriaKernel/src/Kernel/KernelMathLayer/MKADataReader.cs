/*
 * Parses a text measurement file with a fixed header into gear nominals, evaluation ranges and
 * measured deviation traces. The constructor does all the work on one StreamReader: it scans for
 * header keywords in a fixed order, then collects numbered nominal lines into NominalsDictionary.
 * From those nominals it derives the base radius, the base helix angle and the diameter, roll and
 * axial intervals. It then calls ReadScan repeatedly until the stream ends, sorting profile, lead,
 * topography, tip/root circle and pitch blocks into the list properties. Every string helper
 * splits by the current Separator and turns the Undefined marker into NaN, so both must be read
 * from the header before any nominal is parsed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.IO;
using Zenlelio.DortaRa.InvoluteNX.Common;
using MKATuple = System.Tuple<double, double>;
using System.Text;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{

    /// <summary>
    /// All data is loaded by the constructor. Callers then read the results; the setters are
    /// protected or private so only this class fills them.
    /// </summary>
    public class MKAData
    {

        /// <summary>
        /// Any field whose text contains this marker converts to NaN. The UNDEFINED header line
        /// replaces it.
        /// </summary>
        protected string Undefined = "-2147483.648";
        /// <summary>
        /// Used by every string helper to split fields. The SEPARATOR header line replaces it, but
        /// only when the token found there is exactly one character.
        /// </summary>
        protected char Separator = ':';
        /// <summary>
        /// Replaced by the second token of the UNITS header line when that token exists.
        /// </summary>
        protected string Units = "mm";
        protected string AngleFormat = "decimal";
        /// <summary>
        /// Replaced by the second token of the PROFILE header line when that token exists.
        /// </summary>
        protected string ProfileLabel = "diameter";

        /// <summary>
        /// Starts true and is AND-ed with the left/right agreement checks on the profile range
        /// tuples and tolerance pairs. Once false, it stays false.
        /// </summary>
        public bool ProfileRangesTolsSymmetric = true;
        /// <summary>
        /// The constructor assigns this from the lead range checks rather than AND-ing, so the
        /// initial value is overwritten. It is then AND-ed with the lead tolerance checks.
        /// </summary>
        public bool LeadRangesTolsSymmetric = true;
        public string Filename { get; protected set; }

        /// <summary>
        /// Derived from nominals 21 to 24. The constructor stops early, with Complete false, when
        /// this is not finite and positive.
        /// </summary>
        public double Rb { get; protected set; }
        /// <summary>
        /// Computed as asin(sin(angle of key 23) · cos(angle of key 24)). Its cosine scales every
        /// deviation in ReadScan.
        /// </summary>
        public double Betabn { get; protected set; }
        /// <summary>
        /// Half of the first finite number in nominal 47.
        /// </summary>
        public double RPitch { get; protected set; }
        /// <summary>
        /// Taken from nominal 22 and rounded up with CommonMath.RoundUp. It sizes the per-tooth
        /// arrays that ReadCircle and ReadPitch return.
        /// </summary>
        public int ZZ { get; protected set; }
        /// <summary>
        /// Set to the larger lead-end value (key 64) when either is positive, otherwise left at 0.
        /// All axial intervals and lead positions are moved by -ZShift. Example: lead ends (30, 28)
        /// give ZShift 30.
        /// </summary>
        public double ZShift { get; protected set; } = 0.0;
        /// <summary>
        /// Half of the left and right values of nominal 46.
        /// </summary>
        public double R00Left { get; private set; }
        public double R00Right { get; private set; }
        /// <summary>
        /// Midpoint of the two values of nominal 65 minus ZShift. Example: (10, 12) with ZShift 30
        /// gives 11 − 30 = −19.
        /// </summary>
        public double Z00 { get; private set; }
        /// <summary>
        /// Fraction parsed from a FILTER PROFILE or FILTER LEAD line by ReadWTLFactor, or NaN when
        /// that line has no usable percentage.
        /// </summary>
        public double WTLFactor_Profile { get; private set; }
        public double WTLFactor_Lead { get; private set; }
        /// <summary>
        /// First finite numbers of nominals 101 and 102.
        /// </summary>
        public double ProbeDiameterScan { get; private set; }
        public double ProbeDiameterPitch { get; private set; }

        /// <summary>
        /// Profile ranges as diameters from keys 41 and 44. A missing tuple gives NaN bounds.
        /// </summary>
        public TInterval D_ProfileLeft { get; private set; }
        public TInterval D_ProfileRight { get; private set; }
        /// <summary>
        /// The D_ intervals converted by DOMDatastore.DiameterToRho with base diameter 2·Rb.
        /// ReadScan places profile points on the left or right one of these.
        /// </summary>
        public TInterval L_ProfileLeft { get; private set; }
        public TInterval L_ProfileRight { get; private set; }
        /// <summary>
        /// Axial lead ranges from keys 61 and 64, moved by -ZShift. ReadScan places lead points on
        /// them.
        /// </summary>
        public TInterval Z_LeadLeft { get; private set; }
        public TInterval Z_LeadRight { get; private set; }
        /// <summary>
        /// Regression ranges from keys 42/43 (diameter) and 62/63 (axial). ReadScan flags points
        /// outside them as Outside.
        /// </summary>
        public TInterval D_RegressionLeft { get; private set; }
        public TInterval D_RegressionRight { get; private set; }
        public TInterval L_RegressionLeft { get; private set; }
        public TInterval L_RegressionRight { get; private set; }
        public TInterval Z_RegressionLeft { get; private set; }
        public TInterval Z_RegressionRight { get; private set; }

        /// <summary>
        /// Set true only when at least one flank trace was read. CheckNominals can set it back to
        /// false.
        /// </summary>
        public bool Complete { get; protected set; } = false;

        /// <summary>
        /// Maps the integer before the first separator of each nominal line to the rest of that
        /// line after the separator.
        /// </summary>
        public Dictionary<int, string> NominalsDictionary { get; protected set; }

        /// <summary>
        /// Filled by the constructor's main loop according to the trace's section type, its
        /// topography flag and its flank direction. These lists stay null when the file is missing.
        /// </summary>
        public List<TFlankDeviationInfo> ProfilesRight { get; private set; }
        public List<TFlankDeviationInfo> LeadsRight { get; private set; }
        public List<TFlankDeviationInfo> ProfileTopoRight { get; private set; }
        public List<TFlankDeviationInfo> LeadTopoRight { get; private set; }
        public List<TFlankDeviationInfo> ProfilesLeft { get; private set; }
        public List<TFlankDeviationInfo> LeadsLeft { get; private set; }
        public List<TFlankDeviationInfo> ProfileTopoLeft { get; private set; }
        public List<TFlankDeviationInfo> LeadTopoLeft { get; private set; }

        /// <summary>
        /// One array of ZZ entries per pitch block. Teeth without a matching row keep NaN.
        /// </summary>
        public List<PitchValues[]> PitchLeft { get; private set; }
        public List<PitchValues[]> PitchRight { get; private set; }

        /// <summary>
        /// One array of ZZ diameters per circle block. The matching Height list holds that block's
        /// height at the same index.
        /// </summary>
        public List<double[]> TipCircle { get; private set; }
        public List<double> TipCircleHeight { get; private set; }
        public List<double[]> RootCircle { get; private set; }
        public List<double> RootCircleHeight { get; private set; }

        #region Conversion helpers
        /// <summary>
        /// Returns NaN for empty text, for text containing the Undefined marker anywhere, and for
        /// text that invariant-culture parsing rejects. Example: " 12.5 " gives 12.5, and "abc"
        /// gives NaN.
        /// </summary>
        public double ConvertMKADouble(string AText)
        {
            Debug.Assert(AText != null, "Text is null");
            Debug.Assert(Undefined != null, "Restext is null");

            if (AText.IsNullOrEmpty() || AText.Contains(Undefined))
            {
                return double.NaN;
            }

            try
            {
                return Convert.ToDouble(AText.Trim(), CultureInfo.InvariantCulture);
            }
            catch
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Takes the field after the last separator and converts its first two space-separated
        /// tokens. Example with ':' as separator: "x: 85.2  86.1" gives (85.2, 86.1).
        /// </summary>
        public MKATuple ReadTuple(string line)
        {
            if( line == null)
            {
                return null;
            }

            string[] strs = line.Split(Separator);

            Debug.Assert(strs != null);

            // n > 0 requires at least one separator. A line without one, or with fewer than two
            // tokens in the last field, yields null.
            int n = strs.Count() - 1;
            if (n > 0)
            {
                string[] args = strs[n].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (args.Length > 1)
                {
                    return new MKATuple(ConvertMKADouble(args[0].Trim()), ConvertMKADouble(args[1].Trim()));
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up the nominal stored under AKey and parses it with ReadTuple. The same
        /// lookup-then-parse pattern is used by the other FromKey helpers.
        /// </summary>
        public MKATuple ReadTupleFromKey(int AKey)
        {
            return ReadTuple(NominalsDictionary.GetValue(AKey));
        }

        /// <summary>
        /// Skips the first two separator fields and converts each remaining field. At least four
        /// fields, and so at least two values, are needed. Example: "a:b:1.0:2.0" gives [1.0, 2.0],
        /// while "a:b:1.0" gives null.
        /// </summary>
        public double[] ReadAllDouble(string ALine)
        {
            if (ALine == null)
            {
                return null;
            }

            string[] lArguments = ALine.Split(Separator);

            Debug.Assert(lArguments != null);

            int lCount = lArguments.Count() - 2;
            if (lCount > 1)
            {
                double[] lValues = new double[lCount];

                for (int i = 2; i < lArguments.Count(); i++)
                {
                    lValues[i - 2] = ConvertMKADouble(lArguments[i].Trim());
                }

                return lValues;
            }

            return null;
        }

        public double[] ReadAllDoubleFromKey(int AKey)
        {
            return ReadAllDouble(NominalsDictionary.GetValue(AKey));
        }

        /// <summary>
        /// Returns the raw separator fields, or null for a null line.
        /// </summary>
        public string[] ReadStrings(string ALine)
        {
            if (ALine == null)
            {
                return null;
            }

            return ALine.Split(Separator);
        }

        public string[] ReadStringsFromKey(int AKey)
        {
            return ReadStrings(NominalsDictionary.GetValue(AKey));
        }

        /// <summary>
        /// Goes through the fields after the first one, takes the first space-separated token of
        /// each, and returns the first token that converts to a finite number. Example: "Modul: mm:
        /// 2.5" skips "mm" (NaN) and returns 2.5.
        /// </summary>
        public double ReadFirstDouble(string ALine)
        {
            if (ALine == null)
            {
                return double.NaN;
            }

            string[] lArguments = ALine.Split(Separator);

            Debug.Assert(lArguments != null);

            int lCount = lArguments.Count() - 1;
            if (lCount > 0)
            {
                for (int i = 1; i < lCount + 1; i++)
                {
                    string[] lnextPart = lArguments[i].Split(new char[] { Separator, ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    double lValue = ConvertMKADouble(lnextPart[0].Trim());
                    if (lValue.IsDoubleFinite())
                    {
                        return lValue;
                    }
                }
            }

            return double.NaN;
        }

        /// <summary>
        /// Reads only the second separator field. It accepts either a plain decimal or
        /// degree-minute-second notation written as one token with ° and '.
        /// </summary>
        public double ReadDegree(string ALine)
        {
            if (ALine == null)
            {
                return double.NaN;
            }

            string[] lArguments = ALine.Split(Separator);

            Debug.Assert(lArguments != null);

            int lCount = lArguments.Count() - 1;
            if (lCount > 0)
            {
                string[] lnextPart = lArguments[1].Split(new char[] { Separator, ' ' }, StringSplitOptions.RemoveEmptyEntries);

                // For the degree-minute-second form this conversion fails and gives NaN. The
                // branch below then overwrites it.
                double lValue = ConvertMKADouble(lnextPart[0].Trim());

                if (lnextPart[0].Contains("°") && lnextPart[0].Contains("'"))
                {
                    bool lMinusflag = false;
                    string[] lDegree = lnextPart[0].Split(new char[] { '°', '"', '\'' });

                    lValue = Convert.ToDouble(lDegree[0].Trim(), CultureInfo.InvariantCulture);
                    // The minutes and seconds are added to the absolute degrees, and the sign is
                    // restored afterwards. Example: -20°30'0" gives 20 + 30/60 + 0 = 20.5, which
                    // becomes -20.5.
                    if (lDegree[0].Trim()[0] == '-')
                    {
                        lMinusflag = true;
                        lValue = -lValue;
                    }

                    double lValue1 = Convert.ToDouble(lDegree[1].Trim(), CultureInfo.InvariantCulture);
                    if (lValue1.IsDoubleFinite())
                    {
                        lValue = lValue + lValue1 / 60.0;
                    }

                    double lValue2 = ConvertMKADouble(lDegree[2].Trim());
                    if (lValue2.IsDoubleFinite())
                    {
                        lValue = lValue + lValue2 / 3600.0;
                    }

                    if (lMinusflag)
                    {
                        lValue = -lValue;
                    }
                }

                return lValue;
            }
            return double.NaN;
        }

        public double ReadFirstDoubleFromKey(int AKey)
        {
            return ReadFirstDouble(NominalsDictionary.GetValue(AKey));
        }

        public double ReadDegreeFromKey(int AKey)
        {
            return ReadDegree(NominalsDictionary.GetValue(AKey));
        }

        /// <summary>
        /// Splits on '!', space and ':' and looks at the fourth token. Only a token that starts
        /// with 'I' or 'G' and ends with '%' is accepted. That first letter and the '%' are
        /// stripped, and the number is divided by 100. Example: "G80%" gives 0.8. Anything else
        /// leaves NaN.
        /// </summary>
        public double ReadWTLFactor(string line)
        {
            double lWTLFactorKoeff = double.NaN;
            if (line == null)
            {
                return lWTLFactorKoeff;
            }

            string[] lStrs = line.Split(new char[] { '!', ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
            string lInfo = "";
            if ((lStrs.Length >= 4) && (!lStrs[3].IsNullOrEmpty()))
            {
                lInfo = lStrs[3].Trim();
            }
            if (!lInfo.IsNullOrEmpty())
            {
                if (lInfo[0] == 'I' && lInfo.Last() == '%')
                {
                    lInfo = lInfo.Substring(1, lInfo.Length - 2);
                }
                else if (lInfo[0] == 'G' && lInfo.Last() == '%')
                {
                    lInfo = lInfo.Substring(1, lInfo.Length - 2);
                }
                else
                {
                    lInfo = "";
                }
            }

            if (!lInfo.IsNullOrEmpty())
            {
                lWTLFactorKoeff = Utilities.TryParseDouble(lInfo) / 100.0;
            }
            return lWTLFactorKoeff;
        }
        #endregion

        /// <summary>
        /// Returns early, leaving every list null and Complete false, when the name is empty, the
        /// file does not exist, or FileInfo throws.
        /// </summary>
        public MKAData(string AFilename)
        {
            Filename = AFilename;
            if (AFilename.IsNullOrEmpty())
            {
                return;
            }

            try
            {
                FileInfo fi = new FileInfo(Filename);
                if (!fi.Exists)
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }

            // The result lists are allocated only after the file is known to exist.
            ProfilesLeft = new List<TFlankDeviationInfo>();
            ProfilesRight = new List<TFlankDeviationInfo>();
            LeadsLeft = new List<TFlankDeviationInfo>();
            LeadsRight = new List<TFlankDeviationInfo>();
            ProfileTopoLeft = new List<TFlankDeviationInfo>();
            ProfileTopoRight = new List<TFlankDeviationInfo>();
            LeadTopoLeft = new List<TFlankDeviationInfo>();
            LeadTopoRight = new List<TFlankDeviationInfo>();

            PitchLeft = new List<PitchValues[]>(1);
            PitchRight = new List<PitchValues[]>(1);

            TipCircle = new List<double[]>(1);
            RootCircle = new List<double[]>(1);

            TipCircleHeight = new List<double>(1);
            RootCircleHeight = new List<double>(1);

            string line = "";
            // The file is read as Windows code page 1252 text.
            using (var sr = new StreamReader(Filename, Encoding.GetEncoding(1252)))
            {
                line = sr.ReadLine();
                // The first line must contain the header marker, otherwise parsing stops with
                // Complete false. A file with no lines passes this check.
                if (line != null && !line.Contains("HEADER KS.MK.FILE"))
                {
                    return;
                }

                // The six keyword searches share one reader, and each consumes lines up to its
                // keyword. The keywords must therefore appear in this order, and a missing one
                // consumes the rest of the file. Example: "SEPARATOR :" splits to ["SEPARATOR",
                // ":"], so ':' becomes the separator.
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.Contains("SEPARATOR"))
                    {
                        string[] args = line.Split(new char[] { '!', ' ', '/' });
                        if (args.Length >= 2)
                        {
                            if (args[1].Length == 1)
                            {
                                Separator = args[1][0];
                            }
                        }
                        break;
                    }
                }
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.Contains("UNITS"))
                    {
                        string[] strs = line.Split(new char[] { '!', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);

                        if (strs.Length >= 2 && !strs[1].IsNullOrEmpty())
                        {
                            Units = strs[1].Trim();
                        }
                        break;
                    }
                }
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.Contains("PROFILE"))
                    {
                        string[] strs = line.Split(new char[] { '!', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);

                        if (strs.Length >= 2 && !strs[1].IsNullOrEmpty())
                        {
                            ProfileLabel = strs[1].Trim();
                        }
                        break;
                    }
                }

                while ((line = sr.ReadLine()) != null)
                {
                    if (line.Contains("UNDEFINED"))
                    {
                        string[] undefinedLines = line.Split(new char[] { '!', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);

                        if (undefinedLines.Length >= 2 && !undefinedLines[1].IsNullOrEmpty())
                        {
                            Undefined = undefinedLines[1].Trim();
                        }
                        break;
                    }
                }

                // FILTER LEAD must appear before FILTER PROFILE, because this search stops at the
                // first lead filter line.
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.Contains("FILTER LEAD"))
                    {
                        WTLFactor_Lead = ReadWTLFactor(line);
                        break;
                    }
                }

                while ((line = sr.ReadLine()) != null)
                {
                    if (line.Contains("FILTER PROFILE"))
                    {
                        WTLFactor_Profile = ReadWTLFactor(line);
                        break;
                    }
                }

                // Keeps reading while the next character is a space or control character (code
                // below 33). Nominal lines therefore have to be indented, and the first unindented
                // line ends the block. Convert.ToInt32 accepts the padded key text. A key that
                // appears twice makes Dictionary.Add throw out of the constructor.
                NominalsDictionary = new Dictionary<int, string>(141);

                while (sr.Peek() < 33)
                {
                    if ((line = sr.ReadLine()) == null) break;

                    string[] strs = line.Split(new char[] { Separator }, StringSplitOptions.RemoveEmptyEntries);
                    int count = line.IndexOf(Separator);
                    if (strs.Length >= 2)
                    {
                        NominalsDictionary.Add(Convert.ToInt32(strs[0]), line.Substring(count + 1, line.Length - (count + 1)));
                    }
                }

                // The first finite number of key 21 is the first factor in the diameter formula
                // below.
                double ld = ReadFirstDouble(NominalsDictionary.GetValue(21));
                string lzs = NominalsDictionary.GetValue(22);
                if (!lzs.IsNullOrEmpty())
                {
                    double lz = ReadFirstDouble(lzs);
                    // ZZ must be set here, before any block reader allocates its per-tooth arrays.
                    ZZ = CommonMath.RoundUp(lz);
                    lzs = (lzs.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Last().Trim();
                }
                else
                {
                    // Without key 22 the constructor stops, leaving Complete false.
                    return;
                }
                // Both angles are converted to radians.
                double lalpha = CommonMath.DegToRad(ReadDegree(NominalsDictionary.GetValue(23))); // Schrägungswinkel
                double lbeta = CommonMath.DegToRad(ReadDegree(NominalsDictionary.GetValue(24))); // Eingriffswinkel/ Flankenwinkel

                //Tastkugeldurchmesser Teil4 bzw. Scen
                ProbeDiameterScan = ReadFirstDouble(NominalsDictionary.GetValue(101));
                ProbeDiameterPitch = ReadFirstDouble(NominalsDictionary.GetValue(102));

                Betabn = Math.Asin(Math.Sin(lalpha) * Math.Cos(lbeta)); // Profile invariant

                // Follows the form d = m·z/cos β, tan αt = tan αn / cos β, rb = d/2·cos αt.
                // Example: ld 2, ZZ 20, key 23 at 0° and key 24 at 20° give dr 40, lbetar 20° and
                // Rb ≈ 18.794.
                double dr = ld * ZZ / Math.Cos(lalpha);
                double lbetar = Math.Atan(Math.Tan(lbeta) / Math.Cos(lalpha));
                Rb = 0.5 * dr * Math.Cos(lbetar);
                // A missing or unparseable key 21, 23 or 24 makes Rb NaN, which ends parsing here.
                if (!CommonMath.IsDoubleFinite(Rb) || (Rb <= 0.0))
                {
                    return;
                }

                // Each tuple holds the left value in Item1 and the right value in Item2. The
                // symmetry check tests every tuple with IsEqualOrNull.
                MKATuple lDiameterProfileStart = ReadTupleFromKey(41);
                MKATuple lDiameterRegressionStart = ReadTupleFromKey(42);
                MKATuple lDiameterRegressionEnd = ReadTupleFromKey(43);
                MKATuple lDiameterProfileEnd = ReadTupleFromKey(44);

                MKATuple lSlopeProfileLeft = ReadTupleFromKey(421);
                MKATuple lSlopeRegressionLeft = ReadTupleFromKey(422);
                MKATuple lSlopeRegressionRight = ReadTupleFromKey(431);
                MKATuple lSlopeProfileRight = ReadTupleFromKey(432);

                ProfileRangesTolsSymmetric &= lDiameterProfileStart.IsEqualOrNull() && lDiameterRegressionStart.IsEqualOrNull() && lDiameterRegressionEnd.IsEqualOrNull() && lDiameterProfileEnd.IsEqualOrNull()
                                            && lSlopeRegressionLeft.IsEqualOrNull() && lSlopeRegressionRight.IsEqualOrNull() && lSlopeProfileLeft.IsEqualOrNull() && lSlopeProfileRight.IsEqualOrNull();

                // Tolerance arrays are compared in pairs (82/83, 84/86, 85/87, 96/97) with
                // IsEqualOrNan.
                double[] lLIPa = ReadAllDoubleFromKey(82);
                double[] lLIRa = ReadAllDoubleFromKey(83);
                double[] lLRa = ReadAllDoubleFromKey(84);
                double[] lLRpb = ReadAllDoubleFromKey(86);
                double[] lLRab = ReadAllDoubleFromKey(85);
                double[] lLAp = ReadAllDoubleFromKey(87);
                double[] lLBp = ReadAllDoubleFromKey(96);
                double[] lLBr = ReadAllDoubleFromKey(97);

                ProfileRangesTolsSymmetric &= lLIPa.IsEqualOrNan(lLIRa) && lLRa.IsEqualOrNan(lLRpb) && lLRab.IsEqualOrNan(lLAp) && lLBp.IsEqualOrNan(lLBr);

                // Keys 46, 61 to 65 are dereferenced without null checks, so these nominals must
                // be present and hold two numbers each.
                MKATuple lDiameterData = ReadTuple(NominalsDictionary.GetValue(46));
                R00Left = lDiameterData.Item1 * 0.5;
                R00Right = lDiameterData.Item2 * 0.5;
                RPitch = ReadFirstDouble(NominalsDictionary.GetValue(47)) * 0.5;

                MKATuple lZLeadStart = ReadTuple(NominalsDictionary.GetValue(61));
                MKATuple lZRegressionStart = ReadTuple(NominalsDictionary.GetValue(62));
                MKATuple lZRegressionEnd = ReadTuple(NominalsDictionary.GetValue(63));
                MKATuple lZLeadEnd = ReadTuple(NominalsDictionary.GetValue(64));

                // Example: lead ends (30, 28) give ZShift 30. When both are zero or negative,
                // ZShift stays 0.
                if (lZLeadEnd.Item1 > 0 || lZLeadEnd.Item2 > 0) ZShift = Math.Max(lZLeadEnd.Item1, lZLeadEnd.Item2);

                LeadRangesTolsSymmetric = lZLeadStart.IsEqualOrNull() && lZRegressionStart.IsEqualOrNull() && lZRegressionEnd.IsEqualOrNull() && lZLeadEnd.IsEqualOrNull();

                // Lead tolerance pairs are 89/90, 91/93, 92/94 and 98/99.
                double[] lLDb = ReadAllDoubleFromKey(89);
                double[] lLD1b = ReadAllDoubleFromKey(90);
                double[] lLBb = ReadAllDoubleFromKey(91);
                double[] lLHb = ReadAllDoubleFromKey(93);
                double[] lLCb = ReadAllDoubleFromKey(92);
                double[] lLIc = ReadAllDoubleFromKey(94);
                double[] lLIe = ReadAllDoubleFromKey(98);
                double[] lLId = ReadAllDoubleFromKey(99);
                LeadRangesTolsSymmetric &= lLDb.IsEqualOrNan(lLD1b) && lLBb.IsEqualOrNan(lLHb) && lLCb.IsEqualOrNan(lLIc) &&  lLIe.IsEqualOrNan(lLId);

                MKATuple lZ0 = ReadTuple(NominalsDictionary.GetValue(65));

                Z00 = 0.5 * (lZ0.Item1 + lZ0.Item2) - ZShift;

                // The diameter tuples use null-conditional access, so missing keys 41 to 44 give
                // NaN bounds instead of throwing.
                D_ProfileLeft = new TInterval(lDiameterProfileStart?.Item1 ?? double.NaN, lDiameterProfileEnd?.Item1 ?? double.NaN);
                D_ProfileRight = new TInterval(lDiameterProfileStart?.Item2 ?? double.NaN, lDiameterProfileEnd?.Item2 ?? double.NaN);

                L_ProfileLeft = DOMDatastore.DiameterToRho(D_ProfileLeft, 2.0 * Rb);
                L_ProfileRight = DOMDatastore.DiameterToRho(D_ProfileRight, 2.0 * Rb);

                Z_LeadLeft = new TInterval(lZLeadStart.Item1, lZLeadEnd.Item1);
                Z_LeadLeft = Z_LeadLeft.Shift(-ZShift);
                Z_LeadRight = new TInterval(lZLeadStart.Item2, lZLeadEnd.Item2);
                Z_LeadRight = Z_LeadRight.Shift(-ZShift);

                D_RegressionLeft = new TInterval(lDiameterRegressionStart?.Item1 ?? double.NaN, lDiameterRegressionEnd?.Item1 ?? double.NaN);
                D_RegressionRight = new TInterval(lDiameterRegressionStart?.Item2 ?? double.NaN, lDiameterRegressionEnd?.Item2 ?? double.NaN);
                L_RegressionLeft = DOMDatastore.DiameterToRho(D_RegressionLeft, 2.0 * Rb);
                L_RegressionRight = DOMDatastore.DiameterToRho(D_RegressionRight, 2.0 * Rb);

                Z_RegressionLeft = new TInterval(lZRegressionStart.Item1, lZRegressionEnd.Item1);
                Z_RegressionRight = new TInterval(lZRegressionStart.Item2, lZRegressionEnd.Item2);
                Z_RegressionLeft = Z_RegressionLeft.Shift(-ZShift);
                Z_RegressionRight = Z_RegressionRight.Shift(-ZShift);

                // MAIN LOOP to read all sections
                string md = "";
                // Each ReadScan call consumes lines until it returns. Calls for circle, pitch or
                // unrecognised blocks return null and are skipped. md lives across calls, so a
                // one-word "Profil" or "Flankenlinie" heading still applies to the shorter header
                // lines that follow it.
                do
                {
                    TFlankDeviationInfo flankLineScan = ReadScan(sr, ref md);

                    if (flankLineScan != null)
                    {
                        // ReadScan has already normalised SectionType to "profile" or "lead".
                        // Within each type, topography traces and plain traces go to separate
                        // lists per flank.
                        if (flankLineScan.SectionType == "profile")
                        {
                            if (flankLineScan.IsTopo)
                            {
                                if (flankLineScan.FlankDirection == TFlankDirection.Left)
                                {
                                    ProfileTopoLeft.Add(flankLineScan);
                                }
                                else
                                {
                                    ProfileTopoRight.Add(flankLineScan);
                                }
                            }
                            else if (flankLineScan.FlankDirection == TFlankDirection.Left)
                            {
                                ProfilesLeft.Add(flankLineScan);
                            }
                            else
                            {
                                ProfilesRight.Add(flankLineScan);
                            }
                        }
                        if (flankLineScan.SectionType == "lead")
                        {
                            if (flankLineScan.IsTopo)
                            {
                                if (flankLineScan.FlankDirection == TFlankDirection.Left)
                                {
                                    LeadTopoLeft.Add(flankLineScan);
                                }
                                else
                                {
                                    LeadTopoRight.Add(flankLineScan);
                                }
                            }
                            else if (flankLineScan.FlankDirection == TFlankDirection.Left)
                            {
                                LeadsLeft.Add(flankLineScan);
                            }
                            else
                            {
                                LeadsRight.Add(flankLineScan);
                            }
                        }
                    }
                } while (sr.Peek() != -1);

                // Circle and pitch blocks alone do not make the data Complete.
                if (ProfilesLeft.Count + LeadsLeft.Count + ProfilesRight.Count + LeadsRight.Count +
                    ProfileTopoLeft.Count + ProfileTopoRight.Count + LeadTopoLeft.Count + LeadTopoRight.Count > 0)
                {
                    Complete = true;
                }
            }
        }

        /// <summary>
        /// Reads forward until a line contains AFeature, consuming every line before it. It splits
        /// on ':' rather than Separator and returns the first token of the third field. It returns
        /// NaN when there are fewer than three fields or when the reader runs out.
        /// </summary>
        protected double ReadValue(TextReader AReader, string AFeature)
        {
            Debug.Assert(AReader != null, "Reader is null");
            Debug.Assert(AFeature != null, "Feature is null");

            do
            {
                string line = AReader.ReadLine();
                if (line == null)
                {
                    return double.NaN;
                }

                if (line.Contains(AFeature))
                {
                    string[] args = line.Split(new char[] { ':' });

                    int n = args.Count() - 1;
                    if (n > 1)
                    {
                        string[] args2 = args[2].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        return ConvertMKADouble(args2[0].Trim());
                    }
                    return double.NaN;
                }
            } while (AReader.Peek() != -1);

            return double.NaN;
        }

        /// <summary>
        /// Works like ReadValue, but converts the first two tokens of the last ':' field. It needs
        /// at least three fields, unlike the string overload, which needs two.
        /// </summary>
        protected MKATuple ReadTuple(TextReader AReader, string AFeature)
        {
            Debug.Assert(AReader != null, "Reader is null");
            Debug.Assert(AFeature != null, "Feature is null");

            do
            {
                string line = AReader.ReadLine();
                if (line == null)
                {
                    return null;
                }

                if (line.Contains(AFeature))
                {
                    string[] args = line.Split(new char[] { ':' });

                    int n = args.Count() - 1;
                    if (n > 1)
                    {
                        string[] args2 = args[n].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (args2.Length > 1)
                        {
                            return new MKATuple(ConvertMKADouble(args2[0].Trim()), ConvertMKADouble(args2[1].Trim()));
                        }
                    }
                    return null;
                }
            }
            while (AReader.Peek() != -1);

            return null;
        }

        /// <summary>
        /// Works in two phases. First it scans lines for a header containing " Werte ", handling
        /// circle and pitch blocks met on the way. Then it reads exactly lNbOfSections values into
        /// a new trace.
        /// </summary>
        protected TFlankDeviationInfo ReadScan(TextReader AReader, ref string AScanDefLineValue)
        {
            bool lIsTopo = false;
            string lSectionType = "";
            TFlankDirection lFlankDirection = TFlankDirection.Left;
            int lNbOfSections = -1;
            int lCountingNo = -1;
            double lCurrentLine = double.NaN;

            do
            {
                string line = AReader.ReadLine();
                if (line == null)
                {
                    return null;
                }
                string[] args = line.Split(new char[] { ':', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
                // A line with one token sets the carried heading: "Profil" or "Flankenlinie", or
                // empty for any other word.
                if (args.Length == 1)
                {
                    switch (args[0])
                    {
                        case "Profil":
                            AScanDefLineValue = "profil";
                            break;
                        case "Flankenlinie":
                            AScanDefLineValue = "flankenlinie";
                            break;
                        default:
                            AScanDefLineValue = "";
                            break;
                    }
                }

                if (line.Contains(" Werte "))
                {
                    int n = args.Count() - 1;

                    // A topography header has 10 tokens. Token 2 is the counting number, 3 the
                    // section type, 5 the flank, 6 the point count, and the last token the line
                    // position.
                    if (args[0].StartsWith("TOPOGRAFIE") && n == 9)
                    {
                        lIsTopo = true;
                        lSectionType = args[3];
                        if (args[5] == "links")
                        {
                            lFlankDirection = TFlankDirection.Left;
                        }
                        else
                        {
                            lFlankDirection = TFlankDirection.Right;
                        }
                        lNbOfSections = Convert.ToInt32(args[6]);
                        lCountingNo = Convert.ToInt32(args[2]);
                        lCurrentLine = ConvertMKADouble(args[n]);
                        break;
                    }
                    else if ((n == 7) || ((n == 6) && (AScanDefLineValue.Length > 0)))
                    {
                        lIsTopo = false;
                        if (n == 6)
                        {
                            lSectionType = AScanDefLineValue;
                        }
                        else
                        {
                            lSectionType = args[0];
                        }

                        if (args[n - 4] == "links")
                        {
                            lFlankDirection = TFlankDirection.Left;
                        }
                        else
                        {
                            lFlankDirection = TFlankDirection.Right;
                        }

                        lNbOfSections = Convert.ToInt32(args[n - 3]);
                        lCountingNo = Convert.ToInt32(args[n - 5]);
                        lCurrentLine = ConvertMKADouble(args[n]);
                        break;
                    }
                    // A " Werte " line of any other shape ends this call with null. The main loop
                    // then starts a fresh call on the next line.
                    return null;
                }

                // ReadCircle stores nothing when the location is neither tip nor root. The call
                // still ends with null, so the main loop moves on.
                if (line.Contains("durchmesser / H"))
                {
                    double[] diameters;
                    TCircleLocation location;
                    double radius;
                    diameters = ReadCircle(AReader, line, out location, out radius);
                    if (diameters != null)
                    {
                        if (location == TCircleLocation.Tip)
                        {
                            TipCircle.Add(diameters);
                            TipCircleHeight.Add(radius);
                        }
                        else if (location == TCircleLocation.Root)
                        {
                            RootCircle.Add(diameters);
                            RootCircleHeight.Add(radius);
                        }
                        return null;
                    }

                }
                // ReadPitch reads further lines itself. When it returns null, those lines are
                // already consumed and scanning continues after them.
                if (line.Contains(" Zahnflanke "))
                {
                    PitchValues[] pitchValues;
                    TFlankDirection direction;
                    pitchValues = ReadPitch(AReader, line, out direction);
                    if (pitchValues != null)
                    {
                        if (direction == TFlankDirection.Left)
                        {
                            PitchLeft.Add(pitchValues);
                        }
                        else if (direction == TFlankDirection.Right)
                        {
                            PitchRight.Add(pitchValues);
                        }
                        return null;
                    }
                }

            } while (AReader.Peek() != -1);

            // Only German section words are recognised. A header never found, or any other type,
            // returns null.
            if (lSectionType.ToLower().Contains("profil"))
            {
                lSectionType = "profile";
            }
            else if (lSectionType.ToLower().Contains("flankenlinie"))
            {
                lSectionType = "lead";
            }
            else
            {
                return null;
            }

            TFlankDeviationInfo lFlankLine = new TFlankDeviationInfo(lNbOfSections, lSectionType, Rb, lCountingNo, lFlankDirection, lIsTopo);

            int jj = 0;
            // Points are spaced evenly over the range. The step always comes from the left-flank
            // span, even for the right flank. Example: a span of 10 with 11 points gives a step of
            // 1.
            double lstep = (lSectionType == "profile") ? (L_ProfileLeft.Span / (lNbOfSections - 1)) : (Z_LeadLeft.Span / (lNbOfSections - 1));
            do
            {
                string line = AReader.ReadLine();
                double cosBetabn = Math.Cos(Betabn);
                if (line == null)
                {
                    return null;
                }

                // A value line may hold several numbers. Reading stops as soon as lNbOfSections
                // values are stored, even partway through a line.
                string[] lines = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < lines.Length; i++)
                {
                    double lvalue = 0.001 * ConvertMKADouble(lines[i]); // in µm
                    // Left-flank values are negated. Example: "2.5" on the left flank becomes
                    // -0.0025.
                    if (lFlankDirection == TFlankDirection.Left)
                    {
                        lvalue *= -1;
                    }

                    StatusMask lstatus = CommonMath.IsNaN(lvalue) ? StatusMask.Invalid : 0;
                    // Profile points take their x from the roll interval and keep y = line
                    // position − ZShift. Lead points take x from the line's diameter on the
                    // working-length scale and y from the axial interval.
                    TVector2D lpos = new TVector2D(lCurrentLine, lCurrentLine - ZShift);
                    if (lSectionType == "profile")
                    {
                        lpos[0] = (lFlankDirection == TFlankDirection.Left) ? L_ProfileLeft.Start + jj * lstep : L_ProfileRight.Start + jj * lstep;
                        if (!lpos[0].IsInInterval((lFlankDirection == TFlankDirection.Left) ? L_RegressionLeft : L_RegressionRight))
                        {
                            lstatus |= StatusMask.Outside;
                        }
                    }
                    else
                    {
                        lpos[0] = ProfileBaseExtension.ConvertDiameterToProfileScale(lCurrentLine, 2.0 * Rb, TProfileBase.WorkingLength);
                        lpos[1] = (lFlankDirection == TFlankDirection.Left) ? Z_LeadLeft.Start + jj * lstep : Z_LeadRight.Start + jj * lstep;
                        if (!lpos[1].IsInInterval((lFlankDirection == TFlankDirection.Left) ? Z_RegressionLeft : Z_RegressionRight))
                        {
                            lstatus |= StatusMask.Outside;
                        }
                    }
                    lFlankLine.FlankPointDeviations[jj] = new TFlankPointDeviation(lpos, lvalue, cosBetabn * lvalue, lstatus);
                    // Only points that are neither Invalid nor Outside get weight 1.0.
                    if (!lFlankLine.FlankPointDeviations[jj].Status.TestOneFlag(StatusMask.Outside | StatusMask.Invalid))
                    {
                        lFlankLine.FlankPointDeviations[jj].Weight = 1.0;
                    }

                    jj++;
                    if (jj >= lNbOfSections)
                    {
                        break;
                    }
                }
            } while (AReader.Peek() != -1 && jj < lNbOfSections);

            // A block that ends before all points are read is dropped. Its lines stay consumed.
            if (jj != lNbOfSections)
            {
                return null;
            }

            // Calculate average line position
            if (lSectionType == "profile")
            {
                // For profiles this is the shifted axial line position, and for leads the
                // converted diameter. Both are read from the first point, since every point of a
                // trace shares it.
                lFlankLine.AverageLinePosition = lFlankLine.FlankPointDeviations[0].Position[1];
            }
            else
            {
                lFlankLine.AverageLinePosition = lFlankLine.FlankPointDeviations[0].Position[0];
            }

            return lFlankLine;
        }

        /// <summary>
        /// Always returns an array of ZZ values unless the line is null. When the header is not
        /// exactly three tokens with "kreisdurchmesser" in the first, every entry stays NaN and the
        /// location stays None. "Fu" marks the root circle, "Kopf" the tip, and the third token is
        /// the height.
        /// </summary>
        protected double[] ReadCircle(TextReader AReader, string ACurrentLine, out TCircleLocation ALocation, out double AHeight)
        {
            ALocation = TCircleLocation.None;
            AHeight = double.NaN;
            if (ACurrentLine == null)
            {
                return null;
            }

            double[] lValues = new double[ZZ];
            for (int i = 0; i < ZZ; i++)
            {
                lValues[i] = double.NaN;
            }
            string[] lArgs = ACurrentLine.Split(new char[] { ':', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);

            if ((lArgs.Length == 3) && lArgs[0].Contains("kreisdurchmesser"))
            {
                if (lArgs[0].Contains("Fu"))
                {
                    ALocation = TCircleLocation.Root;
                }
                else if (lArgs[0].Contains("Kopf"))
                {
                    ALocation = TCircleLocation.Tip;
                }
                AHeight = ConvertMKADouble(lArgs[2]);

                int jj = 0;
                List<double> lDiasList = new List<double>(ZZ);
                // Collects numbers until it reaches an empty line, a line containing 'e', or ZZ
                // values. A line can push the count past ZZ, because whole lines are added.
                do
                {
                    string line = AReader.ReadLine();
                    if (line.IsNullOrEmpty() || line.Contains("e")) // <1e-38
                    {
                        break;
                    }
                    lArgs = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    for (int i = 0; i < lArgs.Length; i++)
                    {
                        lDiasList.Add(ConvertMKADouble(lArgs[i]));
                        jj++;
                    }
                } while (jj < ZZ && AReader.Peek() != -1 && jj < ZZ);

                List<TFlankDeviationInfo> lprofileList = null;
                // When the count matches the right-flank profiles, values go to teeth by those
                // profiles' CountingNo. The left flank is tried next. The right list wins when
                // both counts match.
                if (lDiasList.Count == ProfilesRight.Count)
                {
                    lprofileList = ProfilesRight;
                }
                else if (lDiasList.Count == ProfilesLeft.Count)
                {
                    lprofileList = ProfilesLeft;
                }
                else
                {
                    // Otherwise the values are spread with a rounded-up stride. Example: ZZ 20 and
                    // 5 values give (19/5) = 3.8, rounded to 4, which fills indices 0, 4, 8, 12
                    // and 16.
                    int indexstep = CommonMath.RoundUp((double)(ZZ - 1) / lDiasList.Count());
                    for (int i = 0; i < lDiasList.Count(); i++)
                    {
                        if ((i * indexstep) < ZZ)
                        {
                            lValues[i * indexstep] = lDiasList[i];
                        }
                    }
                    return lValues;
                }
                if (lprofileList != null)
                {
                    // This sorts the stored profile list itself, so its order changes for later
                    // readers. Every CountingNo must lie in 1..ZZ to index lValues.
                    lprofileList.SortAscending(line => line.CountingNo, false);
                    for (int i = 0; i < lDiasList.Count(); i++)
                    {
                        lValues[lprofileList[i].CountingNo - 1] = lDiasList[i];
                    }
                }
            }
            return lValues;
        }

        /// <summary>
        /// Needs a header of exactly two tokens: "rechte" or "linke" followed by a word containing
        /// "Zahnflanke". The next line must contain "Fp". Other forms return null after consuming
        /// that next line.
        /// </summary>
        protected PitchValues[] ReadPitch(TextReader AReader, string ACurrentLine, out TFlankDirection ADirection)
        {
            ADirection = TFlankDirection.Right;
            PitchValues[] lValues = new PitchValues[ZZ];
            for (int i = 0; i < ZZ; i++)
            {
                lValues[i] = new PitchValues(double.NaN);
            }

            if (ACurrentLine == null)
            {
                return null;
            }

            string[] lArgs = ACurrentLine.Split(new char[] { ':', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);

            if ((lArgs.Length == 2) && lArgs[1].Contains("Zahnflanke"))
            {
                string line = AReader.ReadLine();
                if (line == null)
                {
                    return null;
                }
                if (line.Contains("Fp"))
                {

                    switch (lArgs[0])
                    {
                        case "rechte":
                            ADirection = TFlankDirection.Right;
                            break;
                        case "linke":
                            ADirection = TFlankDirection.Left;
                            break;
                        default:
                            return null;
                    }

                    // Lines are skipped up to the first one containing the character '1', which is
                    // taken as the row for tooth 1.
                    do
                    {
                        line = AReader.ReadLine();
                        if (line == null)
                        {
                            return null;
                        }

                    } while (!line.Contains("1"));

                    // Row jj is used only when it has four tokens and starts with tooth number jj
                    // + 1. A misnumbered row still uses up one tooth slot, and that tooth keeps
                    // NaN. fp, Fp and Fr are scaled by 0.001. Reading stops at an empty line or a
                    // line containing 'e'.
                    for (int jj = 0; jj < ZZ; jj++)
                    {
                        if (line.IsNullOrEmpty() || line.Contains("e")) // <1e-38
                        {
                            break;
                        }

                        string[] splits = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (splits.Length == 4)
                        {
                            if (Convert.ToInt32(splits[0]) == jj + 1)
                            {
                                lValues[jj].fp = 0.001 * ConvertMKADouble(splits[1].Trim());
                                lValues[jj].Fp = 0.001 * ConvertMKADouble(splits[2].Trim());
                                lValues[jj].Fr = 0.001 * ConvertMKADouble(splits[3].Trim());
                            }
                        }
                        if (AReader.Peek() == -1)
                        {
                            break;
                        }
                        line = AReader.ReadLine();
                    }
                    return lValues;
                }
            }
            return null;
        }

        /// <summary>
        /// Compares this file's nominals with the given ones, allowing 1e-7 for Rb and Betabn. Any
        /// mismatch clears Complete, but this method never sets it back to true. Example: ZZ 20
        /// against 21 clears it.
        /// </summary>
        internal bool CheckNominals(double AZz, double ARb, double ABetabn)
        {
            if (ZZ != AZz)
            {
                Complete = false;
            }
            if (!Rb.IsEqual(ARb, 0.0000001))
            {
                Complete = false;
            }
            if (!Betabn.IsEqual(ABetabn, 0.0000001))
            {
                Complete = false;
            }
            return Complete;
        }
    }
}
