using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX;
using MSXML2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
    /// <summary>
    /// This abstract class is the common base class for all pairs,
    /// meaning 2 objects that have a spatial relationship and get evaluated together
    /// </summary>
    public abstract class TCommonRootPair : TCommonRootObject  
    {

        /// <summary>
        /// Creates a preliminary list of pairs  
        /// </summary>
        /// <typeparam name="PointObjectType"></typeparam>
        /// <typeparam name="PointResultType"></typeparam>
        /// <param name="ATaskNode"></param>
        /// <param name="APointobjectList1"></param>
        /// <param name="APointobjectList2"></param>
        /// <returns></returns>
        internal static List<TPairStore<PointObjectType, PointResultType>> DeterminePairListAutomatic<PointObjectType, PointResultType>(IXMLDOMNode ATaskNode, TObjectList<TCommonRootObject> APointobjectList1, TObjectList<TCommonRootObject> APointobjectList2)
            where PointObjectType : TCommonRootPointResultsObject<PointResultType>, IDistancedObject
            where PointResultType : IFitPoint
        {
            // Greedy nearest-neighbour pairing between the two lists. Objects left without a
            // partner are added afterwards as one-sided pairs. Two empty lists give an empty
            // result.
            var cpsList = new List<TPairStore<PointObjectType, PointResultType>>();

            if (APointobjectList1.Count == 0 && APointobjectList2.Count == 0)
            {
                return cpsList;
            }

            EvaluationSteps steps = new EvaluationSteps();
            // objects evaluated here only for their distances are evaluated again after the index evaluation
            var evaluatedForDistance = new List<TCommonRootObject>();

            // Dist needs at least basic results. Objects that lack them are evaluated here and
            // reset again after the table is built.
            foreach (var o in APointobjectList1)
            {
                if (!o.EvaluationStatus.HasFlag(EvaluationSteps.Basic))
                {
                    _ = o.DoEvaluation(EvaluationStage.Basic, out steps);
                    evaluatedForDistance.Add(o);
                }
            }

            foreach (var o in APointobjectList2)
            {
                if (!o.EvaluationStatus.HasFlag(EvaluationSteps.Basic))
                {
                    _ = o.DoEvaluation(EvaluationStage.Basic, out steps);
                    evaluatedForDistance.Add(o);
                }
            }

            //create distance table
            double[,] distanceTable = new double[APointobjectList1.Count, APointobjectList2.Count];

            //initialize distance table
            for (int i1 = 0; i1 < APointobjectList1.Count; i1++)
            {
                for (int i2 = 0; i2 < APointobjectList2.Count; i2++)
                {
                    if (APointobjectList1[i1] is PointObjectType o1
                        && APointobjectList2[i2] is PointObjectType o2)
                    {
                        distanceTable[i1, i2] = o1.Dist(o2);
                    }
                    else
                    {
                        // Objects that are not PointObjectType get NaN, so they never win a match
                        // and end up one-sided.
                        distanceTable[i1, i2] = double.NaN;
                    }
                }
            }

            foreach (var o in evaluatedForDistance)
                o.DoResetEvaluation(ResetEvaluation.PointResults);

            // in each iteration: find smallest value and match, afterwards set the matched rows and column to NaN
            double aLastBestDistance = double.NegativeInfinity;
            while (true)
            {
                double aTempDistance = double.PositiveInfinity;
                int index_U = -1;
                int index_V = -1;

                // find smallest value in table
                for (int i1 = 0; i1 < APointobjectList1.Count; i1++)
                {
                    for (int i2 = 0; i2 < APointobjectList2.Count; i2++)
                    {
                        double value = distanceTable[i1, i2];
                        if (!double.IsNaN(value) && value < aTempDistance)
                        {
                            aTempDistance = value;
                            index_U = i1;
                            index_V = i2;
                        }
                    }
                }

                // if no value in table, exit
                if (double.IsInfinity(aTempDistance) || !double.IsInfinity(aLastBestDistance) && aTempDistance > aLastBestDistance)
                {
                    break;
                }

                // convert generalized point tags to their distinct types by simply casting them
                var po1 = APointobjectList1[index_U] as PointObjectType;
                var po2 = APointobjectList2[index_V] as PointObjectType;

                // store new point object pair
                var cps = new TPairStore<PointObjectType, PointResultType>(po1, po2);
                cpsList.Add(cps);

                // reset all values to NaN which use the same point object this time
                for (int i1 = 0; i1 < APointobjectList1.Count; i1++)
                {
                    if (!double.IsNaN(distanceTable[i1, index_V]))
                    {
                        aLastBestDistance = Math.Max(aLastBestDistance, distanceTable[i1, index_V]);
                        distanceTable[i1, index_V] = double.NaN;
                    }
                }
                for (int i2 = 0; i2 < APointobjectList2.Count; i2++)
                {
                    if (!double.IsNaN(distanceTable[index_U, i2]))
                    {
                        aLastBestDistance = Math.Max(aLastBestDistance, distanceTable[index_U, i2]);
                        distanceTable[index_U, i2] = double.NaN;
                    }
                }
            }

            var ids = new List<int>();
            ids.AddRange(APointobjectList1.Select(commemObject => commemObject.ID));
            ids.AddRange(APointobjectList2.Select(commemObject => commemObject.ID));

            // An ID is looked up in list 1 before list 2, so an object present in both lists ends
            // up on the Po1 side.
            for (int i = 0; i < ids.Count; i++)
            {
                int id = ids[i];
                if (cpsList.Find(pairstore => pairstore.Contains(id)) is null)
                {
                    TCommonRootObject obj = APointobjectList1.Find(commenObject => commenObject.ID == id);
                    if (obj is object)
                    {
                        cpsList.Add(new TPairStore<PointObjectType, PointResultType>(obj as PointObjectType, null));
                    }
                    else
                    {
                        obj = APointobjectList2.Find(commenObject => commenObject.ID == id);
                        if (obj is object)
                        {
                            cpsList.Add(new TPairStore<PointObjectType, PointResultType>(null, obj as PointObjectType));
                        }
                    }
                }
            }

            // store additional attributes in point pair objects
            IXMLDOMNode xxparameters = DOMDatastore.GetOptionNode(ATaskNode, "transfer");
            if (xxparameters is object)
            {
                Dictionary<string, string> tr_params = new Dictionary<string, string>();
                foreach (IXMLDOMNode parameterNode in xxparameters.GetNodes("parameter"))
                {
                    string name = parameterNode.GetAttributeValue("name"); // the name to take
                    string value = parameterNode.GetAttributeValue("value"); // the name to write
                                                                             // quitting conditions: no name
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        tr_params.Add(name, value);
                    }
                }

                foreach (TPairStore<PointObjectType, PointResultType> cps in cpsList)
                {
                    foreach (KeyValuePair<string, string> it in tr_params)
                    {
                        switch (it.Value)
                        {
                            // "always" copies the info whenever it is non-blank. "fallback" copies
                            // it only if the key is not yet set. Any other value is ignored.
                            case ("always"):
                                {
                                    string name = cps.GetCommonResultNodeInfo(it.Key);
                                    if (!string.IsNullOrWhiteSpace(name))
                                    {
                                        cps.DeterminedAttributes.Add(it.Key, name);
                                    }
                                }
                                break;

                            case ("fallback"):
                                if (!cps.DeterminedAttributes.ContainsKey(it.Key))
                                {
                                    string name = cps.GetCommonResultNodeInfo(it.Key);
                                    if (!string.IsNullOrWhiteSpace(name))
                                    {
                                        cps.DeterminedAttributes.Add(it.Key, name);
                                    }
                                }

                                break;

                            default:
                                break;
                        }
                    }
                }
            }
            return cpsList;
        }

        /// <summary>
        /// Sorts the pair list <paramref name="cpsList"/> according to the &lt;sort&gt; option node. 
        /// If no &lt;sort&gt; option node is found, the list remains untouched. Otherwise, the list will be sorted
        /// by the value of its attached objects according to the given mode such as "height" or "name"
        /// </summary>
        /// <remarks>Useful for adding pairs into a macro such as transferring into a master datum system where outlining many points
        /// might conflict alignments to remaining points</remarks>
        /// <typeparam name="PointObjectType"></typeparam>
        /// <typeparam name="PointResultType"></typeparam>
        /// <param name="ATaskNode"></param>
        /// <param name="cpsList"></param>
        internal static void SortPairList<PointObjectType, PointResultType>(IXMLDOMNode ATaskNode, List<TPairStore<PointObjectType, PointResultType>> cpsList)
            where PointObjectType : TCommonRootPointResultsObject<PointResultType>, IDistancedObject
            where PointResultType : IFitPoint
        {
            // Without a "sort" option the list keeps its matching order.
            IXMLDOMNode xxsort = DOMDatastore.GetOptionNode(ATaskNode, "sort");
            if (xxsort == null)
            {
                return;
            }

            // SORT (begin)
            string str_mode = DOMDatastore.GetParameter(xxsort, "mode", "height");
            // Any order other than "descending" sorts ascending. Descending is the default.
            bool desc = DOMDatastore.GetParameter(xxsort, "order", "descending") == "descending";
            switch (str_mode)
            {
                case "height":
                    cpsList.SortSelective(cps => cps.GetPosition(), false, desc);
                    break;

                case "incoming_sequence":
                    // A pair is ranked by its smaller object ID. A missing side counts as
                    // int.MaxValue so that it never wins the minimum.
                    cpsList.SortSelective(cps => Math.Min(cps.Po1?.ID ?? int.MaxValue, cps.Po2?.ID ?? int.MaxValue), false, desc);
                    break;

                default:
                    // Any other mode sorts by the transferred attribute of that name. Pairs
                    // without it sort as the empty string.
                    cpsList.SortSelective(cps => cps.DeterminedAttributes.TryGetValue(str_mode, out string s) ? s : string.Empty, false, desc);
                    break;
            }
        }

        /// <summary>
        /// Special function for initial creation (preliminary) or final correction evaluation. 
        /// At the end the created pairs are saved in the classical manner. <br></br>
        /// The created pair list must be derived from TCommonRootPair since this save function
        /// uses the functionality of the TCommonRootObject abstract baseclass for the final saving
        /// and each generic workpiececonnectedcontrol object. <br></br> 
        /// This paradigm can be understood as one central object creation point in the kernel
        /// which controls naming and meta-data.
        /// </summary>
        /// <typeparam name="PairType"></typeparam>
        /// <typeparam name="PointObjectType"></typeparam>
        /// <typeparam name="PointResultType"></typeparam>
        /// <param name="ATaskID"></param>
        /// <param name="ACreatePairAction"></param>
        /// <param name="cpsList"></param>
        /// <returns></returns>
        internal static IList<TCommonRootPair> SavePairs<PairType, PointObjectType, PointResultType>(
            int ATaskID,
            CreatePairAction<PairType, PointObjectType, PointResultType> ACreatePairAction, 
            List<TPairStore<PointObjectType, PointResultType>> cpsList)
            where PairType : TCommonRootPair
            where PointObjectType : TCommonRootPointResultsObject<PointResultType>, IDistancedObject
            where PointResultType : IFitPoint
        {
            IList<TCommonRootPair> pairList = new List<TCommonRootPair>();
            foreach (var cps in cpsList)
            {
                // The factory may return null, and such a pair is dropped from the result.
                // Otherwise the transferred attributes are written onto the results node after the
                // pair is constructed.
                var item = ACreatePairAction(cps.Po1, cps.Po2, ATaskID);
                if (item != null)
                {
                    foreach (var attribute in cps.DeterminedAttributes)
                    {
                        item.ResultsNode.SetAttributeValue(attribute.Key, attribute.Value);
                    }
                    pairList.Add(item);
                }
            }
            return pairList;
        }

        /// <summary>
        /// Common root pair constructor 
        /// </summary>
        /// <param name="AWorkpiece"></param>
        /// <param name="AObjectManager"></param>
        /// <param name="AGeneratedbyTaskID"></param>
        /// <param name="AName"></param>
        /// <remarks>Saves Task ID that was used to create the results</remarks>
        protected TCommonRootPair(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, int AGeneratedbyTaskID, string AName) : base(AWorkpiece, AObjectManager, AName)
        {
            // Every pair records the task that generated it.
            ResultsNode.SetAttributeValue("tid", AGeneratedbyTaskID);
        }

        /// <summary>
        /// Is overriden later
        /// </summary>
        /// <param name="AEvaluationStage"></param>
        /// <returns></returns>
        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            return WorkpieceResult.NoError;
        }
    }
}
