/*
 * Turns a string with inline formatting codes into text runs and then into a drawing. A §
 * character switches control mode on and off. In control mode, '~' swaps between two fonts, '_'
 * toggles subscript, '^' toggles superscript, and '\' escapes the next character. GetTextRuns
 * splits the text, and GalreriaFormattedTextRunCollection positions the runs. GetTextDrawing draws
 * them and uses FitBox to shift the group inside a target size according to the alignments.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public static class TextExtension
    {

        private static GalreriaTextRun FinishRun(String AText, TGalreriaFont AFont, FontVariants AVariant)
        {
            // A null text becomes an empty string, so every run has non-null Text.
            return new GalreriaTextRun(AText ?? "", AFont, AVariant);
        }

        public static DrawingGroup GetTextDrawing(String value, TGalreriaFont ADefaultFont, TGalreriaFont AAlternativeFont, Size ASize, System.Windows.HorizontalAlignment AHorizontalAlignment, System.Windows.VerticalAlignment AVerticalAlignment)
        {
            IList<GalreriaTextRun> runs = GetTextRuns(value, ADefaultFont, AAlternativeFont);
            // Positions all runs first, so the overall size is known before the drawing is
            // aligned.
            GalreriaFormattedTextRunCollection formattedRuns = new GalreriaFormattedTextRunCollection(runs);

            //@ enthält die gemeinsame Box
            DrawingGroup fVisualForm = new DrawingGroup();

            using (DrawingContext dc = fVisualForm.Open())
            {

                //@ draw all runs into the Visual
                foreach (GalreriaFormattedTextRun run in formattedRuns.Runs)
                {
                    // Each run is re-formatted here and drawn at the top-left corner computed for
                    // it during layout.
                    dc.DrawText(run.GetFormattedText(), run.Bounds.TopLeft);
                }
            }

            // The shift comes only from the size of the laid-out bounds, not from their position.
            Vector fitShift = FitBox(ASize, formattedRuns.Bounds.Size, AHorizontalAlignment, AVerticalAlignment);

            fVisualForm.Transform = new TranslateTransform(fitShift.X, fitShift.Y);

            return fVisualForm;

        }

        public static IList<GalreriaTextRun> GetTextRuns(String value, TGalreriaFont ADefaultFont, TGalreriaFont AAlternativeFont)
        {
            var runs = new List<GalreriaTextRun>();

            // Missing text or either font gives an empty list rather than an exception.
            if (String.IsNullOrEmpty(value) || ADefaultFont == null || AAlternativeFont == null)
            {
                return runs;
            }

            FontVariants variants = FontVariants.Normal;
            // esc marks that the previous character was a backslash in control mode. ctrl marks
            // that the text is between two § characters.
            Boolean esc = false;
            Boolean ctrl = false;

            TGalreriaFont currentFont = ADefaultFont;
            String currentText = "";

            foreach (char c in value)
            {
                switch (c)
                {
                    // Outside control mode, and when escaped, each special character is kept as
                    // literal text. The same check is repeated for '~', '_' and '^'.
                    case '\\':
                        if (esc || !ctrl)
                        {
                            currentText = currentText + c;
                        }
                        else
                        {
                            esc = true;
                            // continue skips the reset at the end of the loop, so esc stays true
                            // for exactly the next character.
                            continue;
                        }
                        break;
                    case '~':
                        if (esc || !ctrl)
                        {
                            currentText = currentText + c;
                        }
                        else
                        {
                            if (!String.IsNullOrEmpty(currentText))
                            {
                                runs.Add(FinishRun(currentText, currentFont, variants));
                            }

                            currentText = "";

                            // Each '~' ends the current run and toggles between the two fonts.
                            // Runs are closed only when they hold text, so consecutive codes
                            // create no empty runs.
                            if (currentFont == ADefaultFont)
                                currentFont = AAlternativeFont;
                            else
                                currentFont = ADefaultFont;
                        }
                        break;
                    case '_':
                        if (esc || !ctrl)
                        {
                            currentText = currentText + c;
                        }
                        else
                        {
                            if (!String.IsNullOrEmpty(currentText))
                            {
                                runs.Add(FinishRun(currentText, currentFont, variants));
                            }
                            currentText = "";

                            // Subscript and superscript are exclusive states. For example,
                            // "H§_2_§O" yields "H" normal, "2" subscript and "O" normal.
                            if (variants == FontVariants.Subscript)
                                variants = FontVariants.Normal;
                            else
                                variants = FontVariants.Subscript;

                        }
                        break;
                    case '^':
                        if (esc || !ctrl)
                        {
                            currentText = currentText + c;
                        }
                        else
                        {
                            if (!String.IsNullOrEmpty(currentText))
                            {
                                runs.Add(FinishRun(currentText, currentFont, variants));
                            }
                            currentText = "";

                            if (variants == FontVariants.Superscript)
                                variants = FontVariants.Normal;
                            else
                                variants = FontVariants.Superscript;

                        }
                        break;
                    // The § character toggles control mode unless it is escaped. Escaping is only
                    // possible while control mode is on, because a backslash sets esc only then.
                    case (char)167: // § 
                        if (esc)
                        {
                            currentText = currentText + c;
                        }
                        else
                        {
                            if (!String.IsNullOrEmpty(currentText))
                            {
                                runs.Add(FinishRun(currentText, currentFont, variants));
                            }

                            currentText = "";
                            ctrl = !ctrl;
                        }
                        break;
                    default:
                        currentText = currentText + c;
                        break;
                }
                // Clears the escape after any character it applied to, so one backslash affects
                // only one character.
                esc = false;
            }

            // Flushes the text left after the last code, using whatever font and variant are
            // active then.
            if (!String.IsNullOrEmpty(currentText))
            {
                runs.Add(FinishRun(currentText, currentFont, variants));
            }
            return runs;

        }

        public static GalreriaFormattedTextRunCollection GetFormattedTextRuns(String AText, TGalreriaFont ADefaultFont, TGalreriaFont AAlternativeFont)
        {
            // Unlike GetTextRuns, missing fonts give null here instead of an empty result.
            if (ADefaultFont == null || AAlternativeFont == null)
                return null;
            
            return new GalreriaFormattedTextRunCollection(GetTextRuns(AText, ADefaultFont, AAlternativeFont));
        }

        /// <summary>
        /// Returns the offset that places an element of size AElement inside ASize. Center and
        /// Stretch centre the element, Right or Bottom align it to the far edge, and anything else
        /// gives 0. For width 100 and element 40, Center gives 30 and Right gives 60. A larger
        /// element gives a negative offset.
        /// </summary>
        public static Vector FitBox(Size ASize, Size AElement,
            System.Windows.HorizontalAlignment AHorizontalAlignment, System.Windows.VerticalAlignment AVerticalAlignment)
        {
            double x = 0.0;
            double y = 0.0;

            switch (AHorizontalAlignment)
            {
                case System.Windows.HorizontalAlignment.Center:
                case System.Windows.HorizontalAlignment.Stretch:
                    x = (ASize.Width - AElement.Width) / 2.0;
                    break;

                case System.Windows.HorizontalAlignment.Right:
                    x = ASize.Width - AElement.Width;
                    break;

                default:
                    x = 0.0;
                    break;
            }

            switch (AVerticalAlignment)
            {
                case System.Windows.VerticalAlignment.Bottom:
                    y = ASize.Height - AElement.Height;
                    break;

                case System.Windows.VerticalAlignment.Center:
                case System.Windows.VerticalAlignment.Stretch:
                    y = (ASize.Height - AElement.Height) / 2.0;
                    break;

                default:
                    y = 0.0;
                    break;
            }

            return new Vector(x, y);
        }
    }
}
