/*
 * Holds one text run together with the rectangle it occupies inside a laid-out line, and a
 * back-reference to the collection that positioned it.
 */
using System;
using System.Windows;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public class GalreriaFormattedTextRun : GalreriaTextRun
    {
        

        public Rect Bounds { get; private set; }
        public GalreriaFormattedTextRunCollection Collection { get; private set; }


        public GalreriaFormattedTextRun(GalreriaFormattedTextRunCollection ACollection, Rect ABounds, String AText, TGalreriaFont AFont, FontVariants AVariants)
            : base(AText, AFont, AVariants)
        {
            Bounds = ABounds;
            Collection = ACollection;
        }
    }



 
}
