/*
 * Keeps objects by their ID and resolves XPath selections against the results section of the
 * parent's data store into those objects. InsertObject registers objects, and GetPointObject looks
 * them up. SelectObjects maps each selected node's id attribute to a registered object and logs
 * the nodes it cannot resolve. Enumeration yields the registered objects.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    #region Using Directives

    using MSXML2;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    #endregion

    /// <summary>
    /// can be use for any Object that is generated from the xml-doc
    /// and based on the IObjectNX
    /// </summary>
    public class TObjectManager<T> : IEnumerable<T>
        where T : class, IObjectNX
    {
        #region fields
        /// <summary>
        /// Keyed by IObjectNX.ID, so IDs must be unique.
        /// </summary>
        private readonly Dictionary<int, T> _Objects;
        private IStructureNX _ParentStructure;
        #endregion

        #region construction

        public TObjectManager(IStructureNX AParentStructure)
        {
            _Objects = new Dictionary<int, T>();
            _ParentStructure = AParentStructure;
        }

        #endregion

        #region public methods
        public TObjectList<T> SelectObjects(string AMask)
        {
            TObjectList<T> reslist = new TObjectList<T>();
            // A null or empty mask selects nothing and does not touch the data store.
            if (string.IsNullOrEmpty(AMask))
            {
                return reslist;
            }
            try
            {
                // The mask is evaluated relative to the results node found one level below the
                // data store root. If there is no results node, the list is empty.
                IXMLDOMNode results = _ParentStructure?.DataStore?.GetNode("*/results");

                if (results != null)
                {
                    foreach (IXMLDOMNode selectSzParam in results.GetNodes(AMask))
                    {
                        int id = selectSzParam.GetAttributeValue("id", -1);
                        // Nodes without an id attribute read as -1 and are skipped; ID 0 is
                        // accepted. The warning is left out only for the results child named after
                        // the parent's module name.
                        if (id < 0)
                        {
                            if (results.GetNode(_ParentStructure?.ModuleName) != selectSzParam)
                            {
                                _ParentStructure?.Logger?.Warn("selected objekt without valid ID (node name: '" + selectSzParam.GetNodeName() + "') {2570D971-8C1C-4E09-9E7B-57847B3A8E8B}");
                            }
                            continue;
                        }
                        T pointobject = GetPointObject(id);
                        // Unknown IDs are logged twice, as an error by GetPointObject and as a
                        // warning here, and then skipped.
                        if (pointobject == null)
                        {
                            _ParentStructure?.Logger?.Warn("selected objekt with ID: '" + id.ToString() + "' not found {86E75A14-0E6E-469B-87FB-4FE4C49F14B0}");
                            continue;
                        }
                        // Several nodes may share an ID; the object is added once, compared by
                        // reference.
                        if (reslist.FirstOrDefault(item => item == pointobject) == null)
                        {
                            reslist.AddObject(pointobject);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // A malformed mask or any other failure ends the selection, and the objects
                // collected so far are still returned.
                _ParentStructure?.Logger.LogException(exc, "invalid path: '" + AMask + "'", "{D64E17B0-F37A-4415-9959-F24DF0E063AE}");
            }
            return reslist;
        }

        /// <summary>
        /// fügt das Objekt in die Liste ein
        /// Vorausgesetzt:
        ///  -- Das Objekt ist im Dokument vorhanden (anderenfalls ist die ID =0)
        ///  -- Die ID ist eindeutig
        /// </summary>
        public void InsertObject(T ACommonRootObject)
        {
            if (ACommonRootObject == null)
            {
                _ParentStructure?.Logger?.Warn("invalid argument 'null' {4817DE48-4C76-4AB4-8096-C856D1E26B11}");
                return;
            }
            // Dictionary.Add throws on an ID that is already registered, so the old object must be
            // removed first to replace it.
            _Objects.Add(ACommonRootObject.ID, ACommonRootObject);
        }

        

        public void Clear()
        {
            _Objects.Clear();
        }

        public bool Remove(int AID)
        {
            // Returns false when the ID is not registered.
            return _Objects.Remove(AID);
        }
        #endregion

        #region internal methods
        [System.Diagnostics.DebuggerStepThrough]
        public T GetPointObject(int AID)
        {
            if (_Objects.TryGetValue(AID, out T res))
            {
                return res;
            }
            _ParentStructure?.Logger?.Error("request for id: '" + AID.ToString() + "' failed - not available {01A32791-9F8E-4DA5-9902-51F7CF626185}");
            return null;
        }
        #endregion

        #region IEnumerable Implementation
        public IEnumerator<T> GetEnumerator()
        {
            // Both enumerators go over the stored objects only, not the IDs.
            return new TDictionaryValueEnumerator<int, T>(_Objects);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new TDictionaryValueEnumerator<int, T>(_Objects);
        }
        #endregion
    }
}
