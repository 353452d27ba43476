/*
 * Groups the measured objects of a first, master workpiece by match criteria and pairs each later
 * workpiece's objects with them by position inside each group. The first AddWorkpiece call copies
 * the master's evaluation and nominals nodes into the operation, wraps each object in a
 * TActualActualComparisonObject, files it in _MasterPlate under a key of object type plus, for
 * some types, its direction, and sorts every group. Later calls build the same keys and apply the
 * same sort to their own objects, then attach them as sub-objects to the master entries. Keys
 * compare by value through TMatchCriteriaComparer, so equal criteria from different workpieces
 * land in the same group.
 */
using System;
using System.Collections.Generic;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.ActualActualComparison;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
    public class TMatchManager
    {
        #region private types

        protected struct MatchCriteriaItem
        {
            public string Name;
            public string Value;
        }

        /// <summary>
        /// Match key made of a lowercased object type plus name/value items; the items are kept
        /// sorted by name, so the order of Add calls does not affect equality.
        /// </summary>
        protected class TMatchCriteria
        {
            public readonly string ObjectType;

            private List<MatchCriteriaItem> _criterias = new List<MatchCriteriaItem>(2);
            public int Count { get { return _criterias.Count; } }
            public MatchCriteriaItem this[int param] { get { return _criterias[param]; } }

            public TMatchCriteria(string AObjectType)
            {
                ObjectType = AObjectType;
            }

            public TMatchCriteria Add(string AName, string AValue)
            {
                _criterias.Add(new MatchCriteriaItem() { Name = AName, Value = AValue });
                // Re-sorting after every insert keeps the items ordered by name, which the
                // index-by-index comparison in TMatchCriteriaComparer.Equals relies on; duplicate
                // names are kept as separate items.
                _criterias.SortAscending(mci => mci.Name);
                return this;
            }
        }

        /// <summary>
        /// Value equality for TMatchCriteria, so that criteria built separately for the master and
        /// for later workpieces find the same dictionary entry.
        /// </summary>
        protected class TMatchCriteriaComparer : IEqualityComparer<TMatchCriteria>
        {
            public bool Equals(TMatchCriteria AOne, TMatchCriteria AOther)
            {
                if (AOne.ObjectType != AOther.ObjectType)
                    return false;

                if (AOne.Count != AOther.Count)
                    return false;

                // Items are compared pair by pair at the same index, which works because both
                // lists are sorted by name.
                for (int i = 0; i < AOne.Count; i++)
                {
                    if (AOne[i].Name != AOther[i].Name || AOne[i].Value != AOther[i].Value)
                        return false;
                }

                return true;
            }

            public int GetHashCode(TMatchCriteria AObject)
            {
                // XOR of the type hash with every item's name and value hashes does not depend on
                // item order, so criteria that Equals accepts get the same hash.
                int result = AObject.ObjectType.GetHashCode();
                for (int i = 0; i < AObject.Count; i++)
                {
                    result ^= AObject[i].Name.GetHashCode() ^ AObject[i].Value.GetHashCode();
                }

                return result;
            }
        }

        #endregion

        #region fields

        /// <summary>
        /// Master groups: each key maps to the master's comparison objects of that kind, in sorted
        /// order; an empty dictionary means no master has been added yet.
        /// </summary>
        private readonly Dictionary<TMatchCriteria, List<TActualActualComparisonObject>> _MasterPlate;

        #endregion

        #region .Ctors

        public TMatchManager()
        {
            _MasterPlate = new Dictionary<TMatchCriteria, List<TActualActualComparisonObject>>(new TMatchCriteriaComparer());
        }

        #endregion

        #region protected functions

        /// <summary>
        /// Builds the key for one object from its results node name, lowercased; profile, lead,
        /// pitch, single_flank_composite, axial_pitch and circle also carry the node's direction
        /// attribute, so a profile with direction left gives (profile, direction=left) and never
        /// matches a profile with direction right.
        /// </summary>
        private static TMatchCriteria CreateMatchCriteria(IObjectNX AObject)
        {
            IXMLDOMElement resultsNode = AObject.ResultsNode;
            string objectType = resultsNode.GetNodeName().ToLower();

            switch (objectType)
            {
                case "profile":
                    return new TMatchCriteria(objectType)
                        .Add("direction", resultsNode.GetAttributeValue("direction"));
                case "lead":
                    return new TMatchCriteria(objectType)
                        .Add("direction", resultsNode.GetAttributeValue("direction"));
                case "pitch":
                    return new TMatchCriteria(objectType)
                        .Add("direction", resultsNode.GetAttributeValue("direction"));
                case "single_flank_composite":
                    return new TMatchCriteria(objectType)
                        .Add("direction", resultsNode.GetAttributeValue("direction"));
                case "axial_pitch":
                    return new TMatchCriteria(objectType)
                        .Add("direction", resultsNode.GetAttributeValue("direction"));
                case "circle":
                    return new TMatchCriteria(objectType)
                        .Add("direction", resultsNode.GetAttributeValue("direction"));
            }

            // Any other type is keyed by its type alone, so all objects of such a type share one
            // group.
            return new TMatchCriteria(objectType);
        }

        #endregion

        #region public functions

        /// <summary>
        /// Adds one workpiece: the first call that yields objects sets the master layout, and each
        /// later call matches the workpiece's objects against it.
        /// </summary>
        public void AddWorkpiece(CoOperationActualActualComparisonNX AOperationActualActualComparisonNX, TObjectManager<TActualActualComparisonObject> AObjectManager, IWorkpieceNX AWorkpiece)
        {
            IObjectListNX objects = AWorkpiece.SelectObjects("*");
            IList<IObjectNX> otherObjects;

            // If the first workpiece yields no objects, the dictionary stays empty and the next
            // workpiece is treated as master as well.
            if (_MasterPlate.Count == 0)
            {
                MSXML2.IXMLDOMNode mp = AWorkpiece.DataStore.GetNode("gear_data_interface_format/evaluation")?.cloneNode(true);

                if (mp != null)
                {
                    // Tolerance features in the copied evaluation are switched off by setting
                    // enabled to no before the copy is appended to the operation; the workpiece's
                    // own node stays unchanged because a deep clone is edited.
                    foreach (var mpFeature in mp.GetNodes("*/tasks/task/feature/tolerance"))
                        mpFeature.SetAttributeValue("enabled", "no");

                    AOperationActualActualComparisonNX.DataStore.GetNode("operation_interface_format")?.appendChild(mp);
                }

                MSXML2.IXMLDOMNode NominalsDOM = AWorkpiece.DataStore.GetNode("gear_data_interface_format/nominals")?.cloneNode(true);

                if (NominalsDOM != null)
                {
                    AOperationActualActualComparisonNX.DataStore.GetNode("operation_interface_format")?.appendChild(NominalsDOM);
                }

                for (int i = 0; i < objects.Length; i++)
                {
                    IObjectNX item = objects[i];
                    string objectType = item.ResultsNode.GetNodeName().ToLower();

                    TActualActualComparisonObject objectAAC = new TActualActualComparisonObject(AOperationActualActualComparisonNX, AObjectManager, objectType);

                    // Each comparison object starts with the master item as its first sub-object;
                    // later workpieces add theirs at the matching index.
                    objectAAC.AddSubObject(item);
                    objectAAC.AddAdditionalInfo(item);
                    objectAAC.AddFeature(item);

                    TMatchCriteria mc = CreateMatchCriteria(item);
                    List<TActualActualComparisonObject> objectList;

                    // Creates the group the first time a key is seen, then appends to it.
                    if (!_MasterPlate.TryGetValue(mc, out objectList))
                        _MasterPlate.Add(mc, objectList = new List<TActualActualComparisonObject>());

                    objectList.Add(objectAAC);
                }

                // Sort key accessor for master groups: reads the results node of the single
                // sub-object just added, and throws if a comparison object has any other number of
                // sub-objects.
                IXMLDOMNode getSortResultNode(TActualActualComparisonObject AAACObject)
                {
                    IObjectListNX aacObjects = AAACObject.SelectObjects("*");
                    if (aacObjects.Length != 1)
                        throw new Exception("{89129632-82F3-459E-A5DA-6D08C2878DFD}");
                    return aacObjects[0].ResultsNode;
                }

                foreach (var sortItem in _MasterPlate)
                    SortObjectList(sortItem.Key.ObjectType, sortItem.Value, getSortResultNode);

                #region update links to object in pitch_pair

                // For each pitch_pair with exactly one sub-object implementing ICommonPitchPair,
                // the left and right attributes are set to the ID of the object that GetObject
                // returns for the linked common root object.
                var pitchPairs = AObjectManager.SelectObjects("pitch_pair");

                for (int i = 0; i < pitchPairs.Count; i++)
                {
                    var pitchPair = pitchPairs[i];
                    var pitchPairObjects = pitchPair.SelectObjects("*");
                    if (pitchPairObjects.Length == 1)
                    {
                        var pitchPairObject = pitchPairObjects[0];
                        var pitchPairObjectLink = (pitchPairObject as ICommonPitchPair);
                        if (pitchPairObjectLink != null)
                        {
                            // A missing link or root object becomes -1, and the attribute is only
                            // rewritten when GetObject returns an object.
                            var oldObject = AOperationActualActualComparisonNX.GetObject(pitchPairObject.Parent, pitchPairObjectLink.Left?.CommonRootObject?.ID ?? -1);
                            if (oldObject != null)
                                pitchPair.ResultsNode.SetAttributeValue("left", oldObject.ID);

                            oldObject = AOperationActualActualComparisonNX.GetObject(pitchPairObject.Parent, pitchPairObjectLink.Right?.CommonRootObject?.ID ?? -1);
                            if (oldObject != null)
                                pitchPair.ResultsNode.SetAttributeValue("right", oldObject.ID);
                        }
                    }
                }

                #endregion

                #region update links to object in circle_pair

                // Same rewrite for circle_pair objects, using the root and tip links.
                var circlePairs = AObjectManager.SelectObjects("circle_pair");

                for (int i = 0; i < circlePairs.Count; i++)
                {
                    var circlePair = circlePairs[i];
                    var circlePairObjects = circlePair.SelectObjects("*");
                    if (circlePairObjects.Length == 1)
                    {
                        var circlePairObject = circlePairObjects[0];
                        var circlePairObjectLink = (circlePairObject as ICommonCirclePair);
                        if (circlePairObjectLink != null)
                        {
                            var oldObject = AOperationActualActualComparisonNX.GetObject(circlePairObject.Parent, circlePairObjectLink.Root?.CommonRootObject?.ID ?? -1);
                            if (oldObject != null)
                                circlePair.ResultsNode.SetAttributeValue("root", oldObject.ID);

                            oldObject = AOperationActualActualComparisonNX.GetObject(circlePairObject.Parent, circlePairObjectLink.Tip?.CommonRootObject?.ID ?? -1);
                            if (oldObject != null)
                                circlePair.ResultsNode.SetAttributeValue("tip", oldObject.ID);
                        }
                    }
                }

                #endregion
            }
            else
            {
                otherObjects = new List<IObjectNX>();
                for (int i = 0; i < objects.Length; i++)
                {
                    otherObjects.Add(objects[i]);
                }

                TMatchCriteriaComparer mcc = new TMatchCriteriaComparer();

                foreach (var masterItem in _MasterPlate)
                {
                    IList<IObjectNX> sortObjects;
                    // Splits off the objects whose key equals this group's key; the rest, assigned
                    // back to otherObjects, is what the next group searches, so an object is
                    // claimed by at most one group and objects matching no master key are not
                    // attached anywhere.
                    otherObjects = otherObjects.DeList(item => mcc.Equals(CreateMatchCriteria(item), masterItem.Key), out sortObjects);

                    // Sorting with the same rule used for the master makes index i in both lists
                    // refer to corresponding objects.
                    SortObjectList(masterItem.Key.ObjectType, sortObjects, item => item.ResultsNode);

                    // On a count mismatch the error is logged and none of this group's objects are
                    // attached; the remaining groups are still processed.
                    if (masterItem.Value.Count != sortObjects.Count)
                    {
                        AOperationActualActualComparisonNX.Logger?.Error("Number of '" + masterItem.Key.ObjectType +
                            "' objects is different (master workpiece: '" + masterItem.Value.Count + "' vs. further workpiece: '" + sortObjects.Count + "' ) {45B63EB7-7BEA-404E-B174-E3ED57647D21}");
                    }
                    else
                    {
                        for (int i = 0; i < masterItem.Value.Count; i++)
                        {
                            masterItem.Value[i].AddSubObject(sortObjects[i]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Orders a group in place by values read from each item's results node; it is generic so
        /// that the master's comparison objects and a later workpiece's raw objects are ordered by
        /// the same rule. A missing value reads as NaN.
        /// </summary>
        private void SortObjectList<Type>(string AKey, IList<Type> AObjects, Func<Type, IXMLDOMNode> AAccessResultNode)
        {
            switch (AKey)
            {
                case "profile":
                    // Two passes, by z00 and then by counting_no; the second pass sets the final
                    // order, and z00 order survives among equal counting_no values only if
                    // SortAscending keeps equal items in place.
                    AObjects.SortAscending(item => AAccessResultNode(item).GetValue("z00", Double.NaN));
                    AObjects.SortAscending(item => AAccessResultNode(item).GetValue("counting_no", Double.NaN));
                    break;
                case "lead":
                    AObjects.SortAscending(item => AAccessResultNode(item).GetValue("r00", Double.NaN));
                    AObjects.SortAscending(item => AAccessResultNode(item).GetValue("counting_no", Double.NaN));
                    break;
                // Pitch and circle groups are ordered by z00 alone.
                case "pitch":
                    AObjects.SortAscending(item => AAccessResultNode(item).GetValue("z00", Double.NaN));
                    break;
                case "circle":
                    AObjects.SortAscending(item => AAccessResultNode(item).GetValue("z00", Double.NaN));
                    break;
                // feed_in, gear and any other type keep the order in which their objects were
                // selected.
                case "feed_in":
                    break;
                case "gear":
                    break;
            }
        }

        #endregion
    }
}
