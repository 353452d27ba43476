/*
 * Holds one entry of the converter's task table: the old task type, the object type, the delegate
 * that converts the task, and a flag that defaults to false.
 */
using System;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation
{
    /// <summary>
    /// Describes a task type and the method that updates it.
    /// </summary>
    internal struct TaskDefinition
    {
        internal string TaskType;
        internal string ObjectType;
        internal UpdateTask TaskUpdater;
        internal bool IsImplicit;

        internal TaskDefinition(string ATaskType, string AObjectType, UpdateTask AUpdateMethod, bool AIsImplicit = false)
        {
            TaskType = ATaskType;
            ObjectType = AObjectType;
            // Creates a new UpdateTask delegate over the passed method rather than storing the
            // argument itself.
            TaskUpdater = new UpdateTask(AUpdateMethod);
            IsImplicit = AIsImplicit;
        }
    }
}
