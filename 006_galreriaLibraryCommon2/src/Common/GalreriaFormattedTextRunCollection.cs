/*
 * Lays out a sequence of text runs on one horizontal line and records a bounding rectangle for
 * each run and for the whole line. Runs are placed left to right and their baselines are aligned
 * to the first run's baseline. Subscript and superscript runs are then moved vertically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public class GalreriaFormattedTextRunCollection
    {
        public IList<GalreriaFormattedTextRun> Runs { get; set; }
        public Rect Bounds { get; set; }


        public GalreriaFormattedTextRunCollection(ICollection<GalreriaTextRun> ARuns)
        {
            Runs = new List<GalreriaFormattedTextRun>();

            //initial settings
            Point position = new Point(0.0, 0.0);
            // Union with this zero-size rectangle at the origin keeps (0,0) inside the overall
            // bounds. An empty input yields a 0x0 rectangle and no runs.
            Rect bounds = new Rect(0.0, 0.0, 0.0, 0.0);
            // NaN marks that no run has been seen yet, so the first run's baseline becomes the
            // reference for all later runs.
            Double currentBaseline = Double.NaN;

            foreach (GalreriaTextRun run in ARuns)
            {
                // create a complete formatted line
                System.Windows.Media.FormattedText data
                    = run.GetFormattedText();

                if (Double.IsNaN(currentBaseline))
                    currentBaseline = data.Baseline;

                // position characters in special cases
                double width = data.WidthIncludingTrailingWhitespace;
                double height = data.Height;
                double offsetX = position.X;
                // Shifts the run's top so its baseline lands on the reference baseline. For
                // example, a reference baseline of 12 and a run baseline of 8 give offsetY = 0 - 8
                // + 12 = 4.
                double offsetY = position.Y - data.Baseline + currentBaseline;

                // Both checks use exact equality, so only these two variants get a shift.
                // Subscript moves down by 30% of the run's size and superscript moves up by 60%.
                if (run.Variants == FontVariants.Subscript)
                    offsetY += run.FontSizeDIP * 0.3;
                if (run.Variants == FontVariants.Superscript)
                    offsetY -= run.FontSizeDIP * 0.6;

                Rect runBounds = new Rect(offsetX, offsetY, width, height);


                Runs.Add(new GalreriaFormattedTextRun(this, runBounds, run.Text, run.Font, run.Variants));
                bounds.Union(runBounds);

                // Advances by the width including trailing spaces, so spaces at the end of a run
                // still separate it from the next run. Y is reset because every run is placed
                // relative to y = 0.
                position = new Point(position.X + width, 0.0);
            }
            Bounds = bounds;
        }
    }
}
