namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Numbers differ from GearLeadSlopeSign for members with the same name. VDI_2612_2000_05 is 1
    /// here but 2 there, and DIN_21772_2012_07 is 5 here but 3 there. Never cast one enum to the
    /// other.
    /// </summary>
    public enum GearProfileSlopeSign: int
    {
		///DIN 3960:2012-12; Verzahnungsbenennungen
		///DIN 3960:2018-12; Verzahnungsbenennungen
		///DIN ISO 1328:1997-06; Bestimmungen für Einzelverzahnungen - Definitionen der Verzahnungsgrößen (zurückgezogen am 2022-09-06)
		///ISO 1328:1997-06; Bestimmungen für Einzelverzahnungen - Definitionen der Verzahnungsgrößen (zurückgezogen am 2022-09-06)
		///ISO 1328-1:2013-09; Zylinderräder und Zylinderradpaare mit Evolventenverzahnung - Genauigkeitsklassen Teil 1: Zulässige Abweichungen von den einzelnen Zahnradkenngrößen 
		DIN_3960_1987_03 = 0,
		///VDI 2612 Bl.1 (DIN_3960_1981_09); Berechnung der Verzahnungsbestimmungsgröße und Verzahnungsbenennungen
		VDI_2612_2000_05 = 1,
		///VDI 2607 Bl.1 (DIN 3960:2012-12); Berechnung der Verzahnungsbestimmungsgrössen - Evolventenverzahnung | zurückgezogen
		VDI_2607_2000_02 = 2,
		///VDI 2612 Bl.2 (DIN 3960:2018-12); Verzahnungsbestimmungsgrößen
		VDI_2612_2018_11 = 3,
		///ISO 1328-1; Zylinderräder und Zylinderradpaare mit Evolventenverzahnung - Genauigkeitsklassen Teil 1: Zulässige Abweichungen von den einzelnen Zahnradkenngrößen 
		ISO_1328_2013_09 = 4,
		///DIN 21772; Stirnradgetriebe–Zahnradbenennungen, Soll-Verzahnungsdaten, Zahnradprüfung; März 1969; zurückgezogen  
		DIN_21772_2012_07 = 5,
		DIN_3960_2002_09 = 6,

		/// <summary>
		/// invalid_sign is 7 here but 10 in GearLeadSlopeSign, so compare each enum against its own
		/// member.
		/// </summary>
		invalid_sign = 7, // has been used on receiving side of native code
	}
}
