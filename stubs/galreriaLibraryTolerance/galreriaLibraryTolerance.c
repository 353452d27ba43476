/*
 * Stand-in for the maker's native tolerance library galreriaLibraryTolerance.dll, which cannot be had. It holds only the
 * functions that 008's wrappers (GalreriaTolerance, GalreriaToleranceGroup, GalreriaToleranceFeature) import. A gear
 * tolerance offers one tolerance group, ISO 1328-1:2013 for cylindrical gears, whose classes 1 to 11 are computed from the
 * gear's normal module, reference diameter and face width by the standard's formulas; other kinds of workpiece get none.
 * Strings are UTF-16, as the wrappers marshal them (CharSet.Unicode); bool is the 4-byte Win32 BOOL.
 * Built with gcc into the file name Mono loads for the import (see InvoluteNX.csproj).
 */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t char16;

enum
{
  SUCCESS = 0x0,
  INDEX_OUT_OF_RANGE = 0x1,
  INVALID_PARAMETERS = 0x2,
  TOLERANCE_FEATURE_NOT_FOUND = 0x2001,
  VALUE_OUT_OF_TOLERANCE_RANGE = 0x2002,
  INCORRECT_NOMINAL_PARAMETER = 0x8000
};

enum { TYPE_GEAR = 0x1, FEATURE_ALL = -1, GROUP_ISO_1328_1_2013 = 21, CLASSES = 11 };

/* the wrappers' parameter names */
static const char *PARAMETERS[] = { "alpha_n", "beta", "addendum_modification", "face_width", "axial_module", "normal_module",
  "root_diameter", "tip_diameter", "reference_diameter", "pitch_diameter", "tolerance_diameter", "diameter", "probe_diameter",
  "design_fis", "teeth", "threads", "sector", "int_ext", "fit", "processing", "post_processing" };
#define PARAMETER_COUNT (int)(sizeof(PARAMETERS) / sizeof(PARAMETERS[0]))

/* features of ISO 1328-1:2013 by their GalreriaToleranceFeatureType */
enum { Fp = 1, fp = 2, Fr = 3, Falpha = 11, fHalpha = 12, ffalpha = 13, Fbeta = 14, fHbeta = 15, ffbeta = 16 };
static const int FEATURES[] = { Fp, fp, Fr, Falpha, fHalpha, ffalpha, Fbeta, fHbeta, ffbeta };
static const char *FEATURE_NAMES[] = { "Fp", "fp", "Fr", "Falpha", "fHalpha", "ffalpha", "Fbeta", "fHbeta", "ffbeta" };
#define FEATURE_COUNT (int)(sizeof(FEATURES) / sizeof(FEATURES[0]))

typedef struct Tolerance Tolerance;

typedef struct
{
  Tolerance *Owner;
  int Switches[FEATURE_COUNT];
} Group;

struct Tolerance
{
  int Type;
  double Parameters[PARAMETER_COUNT];
  char16 Allowance[64];
  int GroupCount;
  Group Groups[1];
};

/* UTF-16 copies of the names handed out, made once */
static char16 *Utf16(const char *AText)
{
  size_t length = strlen(AText);
  char16 *result = calloc(length + 1, sizeof(char16));
  for (size_t i = 0; i < length; i++)
    result[i] = (char16)(unsigned char)AText[i];
  return result;
}

static int SameName(const char16 *AName, const char *AText)
{
  size_t i = 0;
  for (; AText[i] != 0; i++)
    if (AName[i] != (char16)(unsigned char)AText[i])
      return 0;
  return AName[i] == 0;
}

static int FeatureIndex(int AFeatureType)
{
  for (int i = 0; i < FEATURE_COUNT; i++)
    if (FEATURES[i] == AFeatureType)
      return i;
  return -1;
}

static double Parameter(const Tolerance *ATolerance, const char *AName)
{
  for (int i = 0; i < PARAMETER_COUNT; i++)
    if (strcmp(PARAMETERS[i], AName) == 0)
      return ATolerance->Parameters[i];
  return NAN;
}

/* ISO 1328-1:2013: rounded to 0.1 µm below 10 µm, to whole µm above */
static double Round(double AMicrometre)
{
  return AMicrometre < 10.0 ? round(AMicrometre * 10.0) / 10.0 : round(AMicrometre);
}

/*
 * Tolerance of class 1..11 in mm. ISO 1328-1:2013, class 5 values multiplied by √2 per class (A - 5), with the normal
 * module m, the reference diameter d and the face width b in mm:
 * fp = 0.001 d + 0.4 m + 5; Fp = 0.002 d + 0.55 √d + 0.7 m + 12; fHα = 0.4 m + 0.001 d + 4; ffα = 0.55 m + 5;
 * Fα = √(fHα² + ffα²); fHβ = 0.05 √d + 0.35 √b + 4; ffβ = 0.07 √d + 0.45 √b + 4; Fβ = √(fHβ² + ffβ²); Fr = 0.9 Fp.
 */
static int ClassTolerance(const Tolerance *ATolerance, int AFeatureType, int AClassIndex, double *AValue)
{
  double m = Parameter(ATolerance, "normal_module"), d = Parameter(ATolerance, "pitch_diameter"), b = Parameter(ATolerance, "face_width");
  if (AClassIndex < 0 || AClassIndex >= CLASSES)
    return INDEX_OUT_OF_RANGE;
  if (!(m > 0.0) || !(d > 0.0))
    return INCORRECT_NOMINAL_PARAMETER;
  double factor = pow(sqrt(2.0), AClassIndex + 1 - 5);
  double fHa = Round((0.4 * m + 0.001 * d + 4.0) * factor), ffa = Round((0.55 * m + 5.0) * factor);
  double fHb = Round((0.05 * sqrt(d) + 0.35 * sqrt(b) + 4.0) * factor), ffb = Round((0.07 * sqrt(d) + 0.45 * sqrt(b) + 4.0) * factor);
  double Fpt = Round((0.002 * d + 0.55 * sqrt(d) + 0.7 * m + 12.0) * factor);
  double value;
  switch (AFeatureType)
  {
    case fp: value = Round((0.001 * d + 0.4 * m + 5.0) * factor); break;
    case Fp: value = Fpt; break;
    case Fr: value = Round(0.9 * Fpt); break;
    case fHalpha: value = fHa; break;
    case ffalpha: value = ffa; break;
    case Falpha: value = Round(sqrt(fHa * fHa + ffa * ffa)); break;
    case fHbeta: case ffbeta: case Fbeta:
      if (!(b > 0.0))
        return INCORRECT_NOMINAL_PARAMETER;
      value = AFeatureType == fHbeta ? fHb : AFeatureType == ffbeta ? ffb : Round(sqrt(fHb * fHb + ffb * ffb));
      break;
    default: return TOLERANCE_FEATURE_NOT_FOUND;
  }
  *AValue = value / 1000.0;
  return SUCCESS;
}

int GALRERIA_Tolerance_Create(int AType, Tolerance **ATolerance)
{
  Tolerance *tolerance = calloc(1, sizeof(Tolerance));
  tolerance->Type = AType;
  for (int i = 0; i < PARAMETER_COUNT; i++)
    tolerance->Parameters[i] = NAN;
  tolerance->GroupCount = (AType & TYPE_GEAR) ? 1 : 0;
  tolerance->Groups[0].Owner = tolerance;
  *ATolerance = tolerance;
  return SUCCESS;
}

int GALRERIA_Tolerance_SetParameter(Tolerance *ATolerance, const char16 *AName, double AValue)
{
  for (int i = 0; i < PARAMETER_COUNT; i++)
    if (SameName(AName, PARAMETERS[i]))
    {
      ATolerance->Parameters[i] = AValue;
      return SUCCESS;
    }
  return INVALID_PARAMETERS;
}

int GALRERIA_Tolerance_GetParameter(Tolerance *ATolerance, const char16 *AName, double *AValue)
{
  for (int i = 0; i < PARAMETER_COUNT; i++)
    if (SameName(AName, PARAMETERS[i]))
    {
      *AValue = ATolerance->Parameters[i];
      return SUCCESS;
    }
  return INVALID_PARAMETERS;
}

int GALRERIA_Tolerance_SetAllowance(Tolerance *ATolerance, const char16 *AAllowance)
{
  size_t i = 0;
  for (; AAllowance != NULL && AAllowance[i] != 0 && i < 63; i++)
    ATolerance->Allowance[i] = AAllowance[i];
  ATolerance->Allowance[i] = 0;
  return SUCCESS;
}

int GALRERIA_Tolerance_GetGroupCount(Tolerance *ATolerance, int *AGroupCount)
{
  *AGroupCount = ATolerance->GroupCount;
  return SUCCESS;
}

int GALRERIA_Tolerance_GetGroup(Tolerance *ATolerance, int AGroupIndex, Group **AGroup)
{
  if (AGroupIndex < 0 || AGroupIndex >= ATolerance->GroupCount)
    return INDEX_OUT_OF_RANGE;
  *AGroup = &ATolerance->Groups[AGroupIndex];
  return SUCCESS;
}

int GALRERIA_ToleranceGroup_GetName(Group *AGroup, const char16 **AName)
{
  static char16 *name;
  if (name == NULL)
    name = Utf16("ISO 1328-1:2013");
  *AName = name;
  return SUCCESS;
}

int GALRERIA_ToleranceGroup_GetType(Group *AGroup, int *AType)
{
  *AType = GROUP_ISO_1328_1_2013;
  return SUCCESS;
}

int GALRERIA_ToleranceGroup_GetFeatureCount(Group *AGroup, int *ACount)
{
  *ACount = FEATURE_COUNT;
  return SUCCESS;
}

int GALRERIA_ToleranceGroup_GetFeatureName(Group *AGroup, int AIndex, const char16 **AName)
{
  static char16 *names[FEATURE_COUNT];
  if (AIndex < 0 || AIndex >= FEATURE_COUNT)
    return INDEX_OUT_OF_RANGE;
  if (names[AIndex] == NULL)
    names[AIndex] = Utf16(FEATURE_NAMES[AIndex]);
  *AName = names[AIndex];
  return SUCCESS;
}

int GALRERIA_ToleranceGroup_GetFeatureType(Group *AGroup, int AIndex, int *AType)
{
  if (AIndex < 0 || AIndex >= FEATURE_COUNT)
    return INDEX_OUT_OF_RANGE;
  *AType = FEATURES[AIndex];
  return SUCCESS;
}

/* the group takes no allowance, processing, post processing or fit */
int GALRERIA_ToleranceGroup_GetAllowanceCount(Group *AGroup, int *ACount) { *ACount = 0; return SUCCESS; }
int GALRERIA_ToleranceGroup_GetAllowanceIdentifier(Group *AGroup, int AIndex, const char16 **AName) { return INDEX_OUT_OF_RANGE; }
int GALRERIA_ToleranceGroup_GetProcessingTypeCount(Group *AGroup, int *ACount) { *ACount = 0; return SUCCESS; }
int GALRERIA_ToleranceGroup_GetProcessingType(Group *AGroup, int AIndex, int *AType) { return INDEX_OUT_OF_RANGE; }
int GALRERIA_ToleranceGroup_GetPostProcessingTypeCount(Group *AGroup, int *ACount) { *ACount = 0; return SUCCESS; }
int GALRERIA_ToleranceGroup_GetPostProcessingType(Group *AGroup, int AIndex, int *AType) { return INDEX_OUT_OF_RANGE; }
int GALRERIA_ToleranceGroup_GetFitTypeCount(Group *AGroup, int *ACount) { *ACount = 0; return SUCCESS; }
int GALRERIA_ToleranceGroup_GetFitType(Group *AGroup, int AIndex, int *AType) { return INDEX_OUT_OF_RANGE; }

int GALRERIA_ToleranceGroup_SetSwitch(Group *AGroup, int AFeatureType, int ASwitch, int AEnabled)
{
  int index = FeatureIndex(AFeatureType);
  if (index < 0 && AFeatureType != FEATURE_ALL)
    return TOLERANCE_FEATURE_NOT_FOUND;
  for (int i = 0; i < FEATURE_COUNT; i++)
    if (i == index || AFeatureType == FEATURE_ALL)
      AGroup->Switches[i] = AEnabled ? (AGroup->Switches[i] | ASwitch) : (AGroup->Switches[i] & ~ASwitch);
  return SUCCESS;
}

int GALRERIA_ToleranceGroup_GetSwitch(Group *AGroup, int AFeatureType, int ASwitch, int *AEnabled)
{
  int index = FeatureIndex(AFeatureType);
  if (index < 0)
    return TOLERANCE_FEATURE_NOT_FOUND;
  *AEnabled = (AGroup->Switches[index] & ASwitch) != 0;
  return SUCCESS;
}

static const char16 **ClassNames(void)
{
  static const char16 *names[CLASSES];
  static const char *texts[CLASSES] = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11" };
  if (names[0] == NULL)
    for (int i = 0; i < CLASSES; i++)
      names[i] = Utf16(texts[i]);
  return names;
}

int GALRERIA_ToleranceGroup_GetAllClassNames(Group *AGroup, const char16 ***ANames, int *ACount)
{
  *ANames = ClassNames();
  *ACount = CLASSES;
  return SUCCESS;
}

int GALRERIA_ToleranceGroup_GetClassesCount(Group *AGroup, int AFeatureType, int *ACount)
{
  if (FeatureIndex(AFeatureType) < 0)
    return TOLERANCE_FEATURE_NOT_FOUND;
  *ACount = CLASSES;
  return SUCCESS;
}

int GALRERIA_ToleranceGroup_GetNameOfClass(Group *AGroup, int AFeatureType, int AClassIndex, const char16 **AName)
{
  if (AClassIndex < 0 || AClassIndex >= CLASSES)
    return INDEX_OUT_OF_RANGE;
  *AName = ClassNames()[AClassIndex];
  return SUCCESS;
}

int GALRERIA_ToleranceGroup_GetValueOfClass(Group *AGroup, int AFeatureType, int AClassIndex, double *AMinValue, double *AMaxValue)
{
  int error = ClassTolerance(AGroup->Owner, AFeatureType, AClassIndex, AMaxValue);
  if (error == SUCCESS)
    *AMinValue = 0.0;
  return error;
}

/* the finest class whose tolerance holds the value's amount; beyond class 11 the last class and "out of range" */
int GALRERIA_ToleranceGroup_GetClassOfValue(Group *AGroup, int AFeatureType, double AValue, int *AClass)
{
  for (int i = 0; i < CLASSES; i++)
  {
    double limit;
    int error = ClassTolerance(AGroup->Owner, AFeatureType, i, &limit);
    if (error != SUCCESS)
      return error;
    if (fabs(AValue) <= limit)
    {
      *AClass = i;
      return SUCCESS;
    }
  }
  *AClass = CLASSES - 1;
  return VALUE_OUT_OF_TOLERANCE_RANGE;
}

int GALRERIA_ToleranceGroup_IsValueInClass(Group *AGroup, int AFeatureType, int AClassIndex, double AValue, int *AInClass)
{
  double limit;
  int error = ClassTolerance(AGroup->Owner, AFeatureType, AClassIndex, &limit);
  if (error == SUCCESS)
    *AInClass = fabs(AValue) <= limit;
  return error;
}

int GALRERIA_ToleranceGroup_IsFitFeature(Group *AGroup, int AFeatureType, int *AIsFitFeature)
{
  *AIsFitFeature = 0;
  return SUCCESS;
}
