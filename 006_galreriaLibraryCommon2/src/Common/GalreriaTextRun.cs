/*
 * Supplies WPF text-formatting objects for a single run of text drawn in one font and one variant.
 * GalreriaTextRun produces a ready FormattedText, or builds a TextLine. To build the line it hands
 * a TextFormatter a source, run properties and paragraph properties. These helper classes all
 * return fixed values except the font, size, brushes and culture. The source serves the whole text
 * as one run followed by a paragraph end.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Run properties filled in through internal fields rather than a constructor. Decorations and
    /// effects are always null.
    /// </summary>
    internal class GalreriaTextRunProperties : TextRunProperties
    {
        internal Typeface typeface;
        internal double fontRenderingEmSize;
        internal Brush foregroundBrush;
        internal Brush backgroundBrush;
        internal System.Globalization.CultureInfo cultureInfo;

        public override Typeface Typeface
        {
            get { return typeface; }
        }
        public override double FontRenderingEmSize
        {
            get { return fontRenderingEmSize; }
        }
        /// <summary>
        /// Hinting uses the same em size as rendering.
        /// </summary>
        public override double FontHintingEmSize
        {
            get { return fontRenderingEmSize; }
        }
        public override TextDecorationCollection TextDecorations
        {
            get { return null; }
        }
        public override Brush ForegroundBrush
        {
            get { return foregroundBrush; }
        }
        public override Brush BackgroundBrush
        {
            get { return backgroundBrush; }
        }
        public override System.Globalization.CultureInfo CultureInfo
        {
            get { return cultureInfo; }
        }

        public override TextEffectCollection TextEffects
        {
            get { return null; }
        }
    }

    /// <summary>
    /// Paragraph properties with a fixed left-to-right flow, left alignment and zero indent. The
    /// wrapping mode and the default run properties are the only settings a caller sets.
    /// </summary>
    internal class GalreriaTextParagraphProperties : TextParagraphProperties
    {
        internal TextRunProperties defaultTextRunProperties;
        internal TextWrapping textWrapping = TextWrapping.NoWrap;
        /// <summary>
        /// Returned as DefaultIncrementalTab, so tab stops fall every 40 units.
        /// </summary>
        internal double tabSize = 40;

        public override double DefaultIncrementalTab
        {
            get { return tabSize; }
        }
        public override FlowDirection FlowDirection
        {
            get { return FlowDirection.LeftToRight; }
        }
        public override TextAlignment TextAlignment
        {
            get { return TextAlignment.Left; }
        }
        public override double LineHeight
        {
            get { return Double.NaN; }
        }
        public override bool FirstLineInParagraph
        {
            get { return false; }
        }
        public override TextRunProperties DefaultTextRunProperties
        {
            get { return defaultTextRunProperties; }
        }

        public override TextWrapping TextWrapping
        {
            get { return textWrapping; }
        }
        public override TextMarkerProperties TextMarkerProperties
        {
            get { return null; }
        }
        public override double Indent
        {
            get { return 0.0; }
        }
    }

    /// <summary>
    /// Text source that exposes the whole string as a single character run.
    /// </summary>
    internal class GalreriaTextSource : TextSource
    {
        public String Text { get; set; }
        public TextRunProperties Properties { get; set; }

        public override TextRun GetTextRun(int textSourceCharacterIndex)
        {
            // A request at index 0 gets the full text in one run. Any other index is treated as
            // the end of the paragraph, which stops the formatter after the text.
            if (textSourceCharacterIndex == 0)
            {
                return new TextCharacters(Text, 0, Text.Length, Properties);
            }
            return new TextEndOfParagraph(1);
        }
        /// <summary>
        /// Backward lookup and text-effect index mapping both throw NotSupportedException, so this
        /// source supports only forward run retrieval.
        /// </summary>
        public override TextSpan<CultureSpecificCharacterBufferRange> GetPrecedingText(int textSourceCharacterIndexLimit)
        {
            throw new NotSupportedException();
        }
        public override int GetTextEffectCharacterIndexFromTextSourceCharacterIndex(int textSourceCharacterIndex)
        {
            throw new NotSupportedException();
        }

    }

    public class GalreriaTextRun
    {

        public String Text { get; set; }
        public FontVariants Variants { get; set; }

        private TGalreriaFont _Font;

        public TGalreriaFont Font
        {
            get { return _Font; }
            set { _Font = value; }
        }


        /// <summary>
        /// Effective font size for this run, taken from Font.Height. Sub- and superscript runs use
        /// three quarters of it, so a height of 16 gives 12.
        /// </summary>
        public double FontSizeDIP
        {
            get
            {
                Double scaleFactor = 1.0;

                if (Variants == FontVariants.Subscript || Variants == FontVariants.Superscript)
                {
                    return Font.Height * 0.75 * scaleFactor;
                }
                else
                {
                    return Font.Height * scaleFactor;
                }
            }
        }

        public GalreriaTextRun(String AText, TGalreriaFont AFont, FontVariants AVariants = FontVariants.Normal)
        {
            Text = AText;
            Variants = AVariants;
            Font = AFont;
        }

        public FormattedText GetFormattedText()
        {
            // Uses the current UI culture and enlarges the size by 10%, so a 12-unit run is
            // formatted at 13.2. GetTextLine uses the unscaled size and the current culture.
            return new FormattedText(Text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                Font.Face, FontSizeDIP * 1.1, Font.Brush);

        }

        /// <summary>
        /// Formats the text as one line no wider than AWidth. Wrapping is off by default, so the
        /// text stays on one line.
        /// </summary>
        public TextLine GetTextLine(TextFormatter AFormatter, Double AWidth)
        {
            GalreriaTextRunProperties properties = new GalreriaTextRunProperties()
            {
                typeface = this.Font.Face,
                fontRenderingEmSize = this.FontSizeDIP,
                foregroundBrush = this.Font.Brush,
                cultureInfo = System.Globalization.CultureInfo.CurrentCulture,
            };

            GalreriaTextSource source = new GalreriaTextSource()
            {
                Text = Text,
                Properties = properties
            };

            GalreriaTextParagraphProperties paragraphProperties = new GalreriaTextParagraphProperties()
            {
                defaultTextRunProperties = properties,
            };

            // Passes no previous line break, so formatting always starts at the first character.
            return AFormatter.FormatLine(source, 0, AWidth, paragraphProperties, null);
        }
    }
}
