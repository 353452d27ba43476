/*
 * Holds text drawing settings: height, typeface and a frozen foreground brush, with Color reading
 * that brush back as a single color. Brushes passed in are copied and frozen, so later changes to
 * the caller's brush don't reach the font.
 */
using System.Windows;
using System.Windows.Media;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public class TGalreriaFont
    {
        /// <summary>
        /// One shared default instance; its properties are settable, so a change to it is seen by
        /// every user of Empty.
        /// </summary>
        public static readonly TGalreriaFont Empty = new TGalreriaFont();
        private Brush _Brush;
        public System.Windows.Media.Color Color
        {
            get
            {
                // Only a SolidColorBrush has a single color; gradient, image and other brushes
                // report black.
                SolidColorBrush _SolidColorBrush = this.Brush as SolidColorBrush;
                if (_SolidColorBrush != null)
                {
                    return _SolidColorBrush.Color;
                }
                return System.Windows.Media.Colors.Black;
            }
        }
        public double Height { get; set; }
        public Brush Brush
        {
            get
            {
                return _Brush;
            }
            set
            {
                // The brush must not be null, since CloneCurrentValue is called on it directly.
                // Freezing the clone makes the stored brush immutable.
                _Brush = value.CloneCurrentValue();
                _Brush.Freeze();
            }
        }
        public Typeface Face { get; set; }

        public TGalreriaFont()
        {
            Height = 9.0;
            Face = new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Courier New"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            Brush = Brushes.Black;
        }
        public TGalreriaFont(double AHeight, Brush AForeground, Typeface AFace)
        {
            Height = AHeight;
            Face = AFace;
            Brush = AForeground;
        }
        public TGalreriaFont(double AHeight, Brush AForeground, System.Windows.Media.FontFamily AFamily, System.Windows.FontWeight AWeight, System.Windows.FontStyle AStyle, System.Windows.FontStretch AStretch)
        {
            Height = AHeight;
            Face = new System.Windows.Media.Typeface(AFamily, AStyle, AWeight, AStretch);
            Brush = AForeground;
        }
    }
}
