/*
 * Hands out increasing integer IDs from four independent counters, one per GenerateNumberID kind,
 * and repairs XML node lists so that every node carries a unique ID attribute. CheckAndSetIDs
 * first raises the matching counter to the largest ID already present, then draws new IDs for the
 * nodes that need them, so new IDs never collide with existing ones.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public class ResultMessage
  {
    public string Message { get; private set; }

    public string GUID { get; private set; }

    public ResultMessage(string AMessage, string AGUID)
    {
      Message = AMessage;
      GUID = AGUID;
    }
  }

  public class TIDManager
  {
    private int _ObjectID;
    private int _ResID;
    private int _TaskID;
    private int _TransformationID;

    /// <summary>
    /// Only ever raises a counter; a smaller AMax leaves it unchanged. It locks on this instance
    /// and throws on an unknown kind.
    /// </summary>
    protected void SetMaxID(GenerateNumberID AGenerateID, int AMax)
    {
      switch (AGenerateID)
      {
        case Zenlelio.DortaRa.InvoluteNX.Common.GenerateNumberID.ObjectID:
          {
            lock (this)
            {
              _ObjectID = System.Math.Max(_ObjectID, AMax);
            }
            break;
          }

        case Zenlelio.DortaRa.InvoluteNX.Common.GenerateNumberID.ResID:
          {
            lock (this)
            {
              _ResID = System.Math.Max(_ResID, AMax);
            }
            break;
          }

        case Zenlelio.DortaRa.InvoluteNX.Common.GenerateNumberID.TaskID:
          {
            lock (this)
            {
              _TaskID = System.Math.Max(_TaskID, AMax);
            }
            break;
          }

        case Zenlelio.DortaRa.InvoluteNX.Common.GenerateNumberID.TransformationID:
          {
            lock (this)
            {
              _TransformationID = System.Math.Max(_TransformationID, AMax);
            }
            break;
          }

        default:
          {
            throw new System.Exception("invalid switch case of GenerateID {6F729E22-A184-4BF7-A8A6-5E6BD05CDD92}");
          }
      }
    }

    /// <summary>
    /// Interlocked.Increment returns the incremented value, so a counter at 7 hands out 8. The
    /// first ID of a fresh manager is 1.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    public int GenerateID(Zenlelio.DortaRa.InvoluteNX.Common.GenerateNumberID AGenerateID)
    {
      switch (AGenerateID)
      {
        case Zenlelio.DortaRa.InvoluteNX.Common.GenerateNumberID.ObjectID:
          {
            return Interlocked.Increment(ref _ObjectID);
          }

        case Zenlelio.DortaRa.InvoluteNX.Common.GenerateNumberID.ResID:
          {
            return Interlocked.Increment(ref _ResID);
          }

        case Zenlelio.DortaRa.InvoluteNX.Common.GenerateNumberID.TaskID:
          {
            return Interlocked.Increment(ref _TaskID);
          }

        case Zenlelio.DortaRa.InvoluteNX.Common.GenerateNumberID.TransformationID:
          {
            return Interlocked.Increment(ref _TransformationID);
          }

        default:
          {
            throw new System.Exception("invalid switch case of GenerateID {6F729E22-A184-4BF7-A8A6-5E6BD05CDD92}");
          }
      }
    }

    /// <summary>
    /// The returned ResultMessage is always null.
    /// </summary>
    public ResultMessage CheckAndSetIDs(IList<IXMLDOMNode> ANodeList, string AIDName, GenerateNumberID AGenerateNumberID)
    {
      var ids = new int[ANodeList.Count];
      var working_node_list = new List<MSXML2.IXMLDOMNode>();

      // collect ids
      int id_count = 0;
      
      // An attribute that is absent reads as -1, so -1 itself is treated as "no ID" and that node
      // is renumbered.
      foreach (var node in ANodeList)
      {
        var id = ((MSXML2.IXMLDOMElement)node).GetAttributeValue(AIDName, -1);
        if (id == -1)
          working_node_list.Add(node);
        else
          ids[id_count++] = id;
      }

      // check ids
      var sorted_ids = ids.Slice(0, id_count).OrderBy(item => item).ToArray();

      // A single duplicate pair makes every node in ANodeList get a new ID, including nodes that
      // had unique ones. For example, IDs 3, 5, 5 give a maximum of 5, so the three nodes become
      // 6, 7 and 8.
      for (int index = 0; index < sorted_ids.Count() - 1; index++)
      {
        // After the check, id_count is reused to hold the largest existing ID, which is 0 when
        // none exist. SetMaxID then raises the counter to it, so with IDs 2 and 7 plus one bare
        // node, that node gets 8.
        if (sorted_ids[index] == sorted_ids[index + 1])
          working_node_list = ANodeList.ToList();
      }

      // get max id
      id_count = sorted_ids.LastOrDefault();

      // write max id
      SetMaxID(AGenerateNumberID, id_count);

      // write missing ids
      foreach (var node in working_node_list)
      {
        ((MSXML2.IXMLDOMElement)node).SetAttributeValue(AIDName, GenerateID(AGenerateNumberID));
      }

      return null;
    }
  }
}
