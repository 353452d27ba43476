/*
 * Runs an actual-to-actual comparison over the workpieces added through AddWorkpiece. DoExecute
 * writes the module name and version and interface format version "3" into DataStore, then runs
 * the base execution. It then hands each workpiece, together with the shared ObjectManager, to a
 * TMatchManager and calls DoCompare on every comparison object in ObjectManager. GetObject and
 * SelectObjects read from the same ObjectManager.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.ActualActualComparison;
using MSXML2;
using System;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [AutomationProxy(true)]
    [Guid("316364DB-DE2C-4D7E-AD5A-DE6C3C9CB222")]
    public partial class CoOperationActualActualComparisonNX : TCommenRootOperation, IOperationActualActualComparisonNX
    {
        /// <summary>
        /// Holds the comparison objects; it is created once in the constructor with this operation
        /// passed in, and DoCompareObjects, GetObject and SelectObjects read it.
        /// </summary>
        private readonly TObjectManager<TActualActualComparisonObject> _ObjectManager;

        protected TObjectManager<TActualActualComparisonObject> ObjectManager
        {
            get
            {
                return _ObjectManager;
            }
        }

        public CoOperationActualActualComparisonNX() : base("actual_actual_comparison")
        {
            _ObjectManager = new TObjectManager<TActualActualComparisonObject>(this);
        }

        protected override bool DoIsThisDemoData()
        {
            // Every comparison run counts as demo data, whatever its content.
            return true;
        }

        public override OperationResult DoExecute()
        {
            DataStore.GetNodeExt("operation_interface_format/system/evaluation_module", true)
                .SetAttributeValue("version", ModuleVersion)
                .SetAttributeValue("name", ModuleName);
            DataStore.GetNode("operation_interface_format").SetAttributeValue("version", "3");
            DataStore.GetNodeExt("operation_interface_format/results", true).GetNodeExt(ModuleName, true);
            OperationResult result;
            // On a base failure the DataStore entries written above stay in place, and no matching
            // or comparison happens.
            if ((result = base.DoExecute()).IsNotOK())
                return result;
            // The match manager lives only for this call and receives ObjectManager with each
            // workpiece.
            TMatchManager mm = new TMatchManager();
            foreach (IWorkpieceNX wp in _Workpieces)
                mm.AddWorkpiece(this, ObjectManager, wp);
            DoCompareObjects();

            Logger.Info("Operation execution successful! ");
            return OperationResult.NoError;
        }

        private void DoCompareObjects()
        {
            foreach (TActualActualComparisonObject cj in ObjectManager)
                cj.DoCompare();
        }

        public TActualActualComparisonObject GetObject(IWorkpieceNX AWorkpiece, int AID)
        {
            // Linear search that returns the first comparison object holding a child with the
            // given ID whose Parent is the given workpiece, or null if none matches.
            foreach (TActualActualComparisonObject cj in ObjectManager)
            {
                IObjectListNX l0 = cj.SelectObjects("*");
                for (int i = 0; i < l0.Length; i++)
                {
                    if (l0[i].ID == AID && l0[i].Parent == AWorkpiece)
                        return cj;
                }
            }
            return null;
        }

        public override OperationResult DoPrepareExecute()
        {
            OperationResult result;
            if ((result = base.DoPrepareExecute()).IsNotOK())
                return result;
            return OperationResult.NoError;
        }

        public OperationResult AddWorkpiece(IWorkpieceNX AWorkpiece)
        {
            // Duplicates are not checked and the result is always NoError; a workpiece must be
            // added before DoExecute to be compared.
            _Workpieces.Add(AWorkpiece);
            return OperationResult.NoError;
        }

        public IObjectListNX SelectObjects(string AMask)
        {
            return _ObjectManager.SelectObjects(AMask);
        }
    }
}
