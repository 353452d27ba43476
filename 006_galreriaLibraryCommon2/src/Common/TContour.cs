/*
 * Parses a shape XML node into an ordered list of line and parabola segments and answers value
 * lookups by asking each segment in turn. Read rebuilds the list from the node's line and parabola
 * children, and the derived class's DoGetPoints turns each child into points. DoGetValue then
 * returns the answer of the first segment that covers the reference. Read must run before any
 * lookup; otherwise the list is empty and every lookup yields NaN.
 */
using MSXML2;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public abstract class TContour
    {
        #region Fields
        /// <summary>
        /// Kept in file order, and lookups depend on that order because the first segment that
        /// reports a value wins.
        /// </summary>
        private readonly List<TContourSegment> _Segments;
        protected TInterval _AbscissaInterval;

        #endregion

        #region Properties
        
        public IReadOnlyList<TContourSegment> Segments => _Segments;

        #endregion
        
        #region Constructors

        protected TContour()
            => _Segments = new List<TContourSegment>();

        #endregion

        #region Methods

        public void Read(IXMLDOMNode AContourNode)
        {
            // Clearing first makes a second Read replace the earlier segments instead of appending
            // to them.
            _Segments.Clear();
            
            foreach (var current_node in AContourNode.GetNodes("line|parabola"))
            {
                var points = DoGetPoints(current_node);
                
                switch (current_node.GetNodeName())
                {
                    case "line":
                        // A line node with any other point count is skipped without error.
                        if (points.Count() == 2)
                            _Segments.Add(new TContourLineSegment(points[0], points[1]));
                        break;
                    
                    case "parabola":
                        // Without a crowning_shift attribute, the NaN default selects the
                        // three-point form. With the attribute, two points plus the shift define
                        // the parabola, and other point counts are skipped.
                        var crowning_shift = current_node.GetValue("@crowning_shift", double.NaN);
                        if (double.IsNaN(crowning_shift))
                        {
                            if (points.Count() == 3)
                                _Segments.Add(new TContourParabolaSegment(points[0], points[1], points[2]));
                        }
                        else
                        {
                            if (points.Count() == 2)
                                _Segments.Add(new TContourParabolaSegment(points[0], points[1], crowning_shift));
                        }

                        break;
                }
            }
        }
        
        protected abstract IList<TVector2D> DoGetPoints(IXMLDOMNode segment_node);

        public virtual TInterval AbscissaInterval(TContourSegment ASegment = null)
            => ASegment != null ? ASegment.AbscissaInterval : _AbscissaInterval;

        public virtual double DoGetValue(double AReference)
        {
            foreach (var segment in _Segments)
            {
                if (segment.DoGetValue(AReference, out var value))
                {
                    return value;
                }
            }

            return double.NaN;
        }
        public IList<TVector2D> DoGetPoints(IXMLDOMNode APointsNode, string AName)
        {
            var points = new List<TVector2D>();
            
            foreach (var point_node in APointsNode.GetNodes("point"))
            {
                var x = point_node.GetAttributeValue(AName, double.NaN);
                var y = point_node.GetAttributeValue("value", double.NaN);

                points.Add(new TVector2D(x, y));
            }
            
            return points;
        }
        #endregion
    }
}
