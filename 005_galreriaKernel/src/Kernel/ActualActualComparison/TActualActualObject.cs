/*
 * Builds one actual-actual comparison result element. The constructor takes an ID, adds an element
 * named after the object type under operation_interface_format/results in the operation's data
 * store, and registers the object with the object manager. AddAdditionalInfo and AddFeature copy
 * identifying attributes and feature headers from other objects' results nodes. AddSubObject
 * collects objects; DoCompare later groups their feature nodes by type and name and stores each
 * group's comparison back into ResultsNode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Bevel;

using MSXML2;
using static Zenlelio.DortaRa.InvoluteNX.Common.FluentInterface;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.ActualActualComparison
{
    #region TActualActualComparisonObject

    public partial class TActualActualComparisonObject : IObjectsNX, IObjectNX
    {
        /// <summary>
        /// Object type string passed to the constructor, used as the element name of ResultsNode.
        /// </summary>
        protected string _Name;

        /// <summary>
        /// Objects whose feature nodes DoCompare reads; their order sets the order in which feature
        /// groups are first created and later stored.
        /// </summary>
        private readonly List<IObjectNX> _SubObjects;

        private readonly CoOperationActualActualComparisonNX _Operation;

        public IXMLDOMElement ResultsNode { get; protected set; }

        public int ID { get; private set; }

        #region IObjectNX
        /// <summary>
        /// This object has no workpiece parent and no evaluation node, so both members return null.
        /// </summary>
        public IWorkpieceNX Parent => null;

        public IXMLDOMNode EvaluationNode => null;

        #endregion IObjectNX

        /// <summary>
        /// The ID is generated before the element is created so the "id" attribute can be set, and
        /// the object goes into the manager only once ResultsNode exists.
        /// </summary>
        public TActualActualComparisonObject(CoOperationActualActualComparisonNX AOperation, TObjectManager<TActualActualComparisonObject> AObjectManager, string AObjectType)
        {
            _Name = AObjectType;
            _SubObjects = new List<IObjectNX>();
            _Operation = AOperation;
            this.ID = AOperation.IDManager.GenerateID(GenerateNumberID.ObjectID);

            // createIfMissing makes sure the results path exists before the element is appended to
            // it.
            var results = AOperation.DataStore.GetNodeExt("operation_interface_format/results", createIfMissing: true);
            this.ResultsNode = results.AddElement(_Name);

            this.ResultsNode.SetAttributeValue("id", ID);

            AObjectManager.InsertObject(this);
        }

        public void AddSubObject(IObjectNX AObject)
        {
            _SubObjects.Add(AObject);
        }

        /// <summary>
        /// Add the given object for further information storage
        /// </summary>
        /// <param name="AObject"></param>
        public void AddAdditionalInfo(IObjectNX AObject)
        {
            // The four common attributes are copied for every node name; the switch, keyed on the
            // lower-cased node name, adds type-specific ones, and names not listed get only the
            // common four. Calling this again overwrites the same attributes.
            IXMLDOMElement objectinfonodes = AObject.ResultsNode;
            this.ResultsNode.SetAttributeValue("name", objectinfonodes.GetAttributeValue("name"));
            ResultsNode.SetAttributeValue("link", objectinfonodes.GetAttributeValue("link"));
            ResultsNode.SetAttributeValue("rid", objectinfonodes.GetAttributeValue("rid"));
            ResultsNode.SetAttributeValue("mka_data", objectinfonodes.GetAttributeValue("mka_data"));

            switch (objectinfonodes.GetNodeName().ToLower())
            {
                case "profile":
                    this.ResultsNode.SetAttributeValue("direction", objectinfonodes.GetAttributeValue("direction", string.Empty));
                    this.ResultsNode.SetAttributeValue("specific", objectinfonodes.GetAttributeValue("specific"));
                    // protocol_show is written only when non-empty, so an empty or missing source
                    // value leaves the target attribute untouched.
                    string protocol_show = objectinfonodes.GetAttributeValue("protocol_show", string.Empty);
                    if (!protocol_show.IsNullOrEmpty())
                    {
                        this.ResultsNode.SetAttributeValue("protocol_show", protocol_show);
                    }
                    // counting_no is copied as a child value, not an attribute, with null as the
                    // default when it is absent.
                    this.ResultsNode.SetValue("counting_no", objectinfonodes.GetValue("counting_no", null));
                    break;
                case "lead":
                    this.ResultsNode.SetAttributeValue("direction", objectinfonodes.GetAttributeValue("direction", string.Empty));
                    this.ResultsNode.SetAttributeValue("specific", objectinfonodes.GetAttributeValue("specific"));
                    this.ResultsNode.SetValue("counting_no", objectinfonodes.GetValue("counting_no", null));

                    protocol_show = objectinfonodes.GetAttributeValue("protocol_show", string.Empty);

                    if (!protocol_show.IsNullOrEmpty())
                    {
                        this.ResultsNode.SetAttributeValue("protocol_show", protocol_show);
                    }
                    break;
                case "pitch":
                    this.ResultsNode.SetAttributeValue("direction", objectinfonodes.GetAttributeValue("direction", string.Empty));
                    break;
                case "circle":
                    this.ResultsNode.SetAttributeValue("direction", objectinfonodes.GetAttributeValue("direction", string.Empty));
                    break;
                // Besides direction, this case copies link again along with tid, sfc_flanks and
                // info.
                case "single_flank_composite":
                    this.ResultsNode.SetAttributeValue("direction", objectinfonodes.GetAttributeValue("direction", string.Empty));
                    this.ResultsNode.SetAttributeValue("link", objectinfonodes.GetAttributeValue("link"));
                    this.ResultsNode.SetAttributeValue("tid", objectinfonodes.GetAttributeValue("tid"));
                    this.ResultsNode.SetAttributeValue("sfc_flanks", objectinfonodes.GetAttributeValue("sfc_flanks"));
                    this.ResultsNode.SetAttributeValue("info", objectinfonodes.GetAttributeValue("info"));
                    break;
            };
        }

        /// <summary>
        /// Add all existing feature results under results to this result node
        /// </summary>
        /// <param name="AObject"></param>
        public void AddFeature(IObjectNX AObject)
        {
            IXMLDOMElement exisitingresults = AObject.ResultsNode;

            // Each source feature child yields a new feature element carrying only type, name and
            // tid, with missing attributes written as empty strings; calling this twice appends
            // the features twice.
            foreach (IXMLDOMNode itemresult in exisitingresults.GetNodes("feature"))
            {
                IXMLDOMElement newfeature = this.ResultsNode.AddElement("feature");

                // Copy type, name and tid
                newfeature.SetAttributeValue("type", itemresult.GetAttributeValue("type", ""));
                newfeature.SetAttributeValue("name", itemresult.GetAttributeValue("name", ""));
                newfeature.SetAttributeValue("tid", itemresult.GetAttributeValue("tid", ""));
            }
        }

        /// <summary>
        /// Do all the comparisons
        /// </summary>
        public void DoCompare()
        {
            List<TFeatureComparison> allfeatures = new List<TFeatureComparison>();
            // The tooth count is read as a double with NaN as the default when the node is
            // missing.
            double numberofteeth = this._Operation.DataStore.GetValue("operation_interface_format/nominals/basics/data/number_of_teeth", double.NaN);
            // A NaN or infinite count becomes -1; otherwise RoundUp converts it to an int, which
            // is passed to every TFeatureComparison.
            int intNoT = numberofteeth.IsInfinityOrNaN() ? -1 : numberofteeth.RoundUp();

            foreach (var subitem in this._SubObjects)
            {
                foreach (IXMLDOMNode itemresult in subitem.ResultsNode.GetNodes("feature"))
                {
                    string feature_type = itemresult.GetAttributeValue("type", "");
                    string feature_name = itemresult.GetAttributeValue("name", "");
                    // Features are grouped when both type and name match. For example, two
                    // sub-objects that each hold a feature of type T and name N share one
                    // TFeatureComparison, whose Process is called twice.
                    TFeatureComparison foundfeature = allfeatures.FirstOrDefault(feature_item => feature_item.Type == feature_type && feature_item.Name == feature_name);
                    if (foundfeature == null)
                    {
                        foundfeature = new TFeatureComparison(feature_type, feature_name, intNoT);
                        allfeatures.Add(foundfeature);
                    }
                    foundfeature.Process(itemresult);
                }
            }

            // Groups are stored in the order they were first met across the sub-objects.
            foreach (TFeatureComparison item in allfeatures)
            {
                item.Store(this.ResultsNode);
            }
        }

        public IObjectListNX SelectObjects(string AMask)
        {
            // Wraps the collected sub-objects in a new TObjectList.
            return new TObjectList<IObjectNX>(_SubObjects);
        }
    }

    #endregion Class
}
