// Stand-in for SharePoint 2007 (Microsoft.SharePoint.Workflow): workflow associations and the workflow manager.
// The workflows themselves (SharePoint's or SharePoint Designer's) are not rebuilt: a started instance
// is recorded on its item, with the data it was started with, and reaches Completed at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Workflow
{
    /// <summary>
    /// SharePoint's SPWorkflowState also has Expiring, Expired, Suspended, Orphaned, HasNewEvents,
    /// NotStarted and All, which this stub lacks.
    /// </summary>
    [Flags]
    public enum SPWorkflowState
    {
        None = 0,
        Locked = 1,
        Running = 2,
        Completed = 4,
        Cancelled = 8,
        Faulting = 64,
        Terminated = 128
    }

    public class SPWorkflowTemplate
    {
        internal SPWorkflowTemplate(Guid id, string name) { Id = id; Name = name; }
        public Guid Id { get; }
        public string Name { get; }
    }

    public class SPWorkflowAssociation
    {
        internal SPWorkflowAssociation(string name, SPWorkflowTemplate baseTemplate, bool isDeclarative, SPList parentList, SPContentType parentContentType)
        {
            Name = name; BaseTemplate = baseTemplate; IsDeclarative = isDeclarative;
            ParentList = parentList; ParentContentType = parentContentType;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public SPWorkflowTemplate BaseTemplate { get; }
        public Guid BaseId { get { return BaseTemplate.Id; } }
        public bool IsDeclarative { get; }
        public bool Enabled { get; set; } = true;
        public bool AllowManual { get; set; } = true;
        public bool GloballyEnabled { get; set; } = true;
        public string AssociationData { get; set; } = "";
        public SPList ParentList { get; }
        public SPContentType ParentContentType { get; }
    }

    public class SPWorkflowAssociationCollection : IEnumerable
    {
        private readonly SPList mList;
        private readonly SPContentType mContentType;
        private readonly List<SPWorkflowAssociation> mAssociations = new List<SPWorkflowAssociation>();

        internal SPWorkflowAssociationCollection(SPList list, SPContentType contentType) { mList = list; mContentType = contentType; }

        public int Count { get { lock (Store.Sync) return mAssociations.Count; } }
        public SPWorkflowAssociation this[Guid id] { get { lock (Store.Sync) return mAssociations.FirstOrDefault(it => it.Id == id); } }

        internal SPWorkflowAssociation Add(string name, SPWorkflowTemplate baseTemplate, bool isDeclarative)
        {
            var association = new SPWorkflowAssociation(name, baseTemplate, isDeclarative, mList, mContentType);
            lock (Store.Sync) mAssociations.Add(association);
            return association;
        }

        public IEnumerator GetEnumerator() { lock (Store.Sync) return mAssociations.ToArray().GetEnumerator(); }
    }

    public class SPWorkflow
    {
        internal SPWorkflow(SPListItem item, SPWorkflowAssociation association, string eventData)
        {
            ParentList = item.ParentList; ParentItemId = item.ID; AssociationId = association.Id;
            AssociationData = eventData; Created = DateTime.Now;
            InternalState = SPWorkflowState.Completed;
        }

        public Guid InstanceId { get; } = Guid.NewGuid();
        public Guid AssociationId { get; }
        public DateTime Created { get; }
        public SPWorkflowState InternalState { get; internal set; }
        public bool IsCompleted { get { return (InternalState & (SPWorkflowState.Completed | SPWorkflowState.Cancelled | SPWorkflowState.Terminated)) != 0; } }
        public SPList ParentList { get; }
        public int ParentItemId { get; }
        public SPListItem ParentItem { get { return ParentList.Items.GetItemById(ParentItemId); } }
        public SPWeb ParentWeb { get { return ParentList.ParentWeb; } }
        public string AssociationData { get; }
    }

    public class SPWorkflowCollection : IEnumerable
    {
        private readonly SPWorkflow[] mWorkflows;
        internal SPWorkflowCollection(SPWorkflow[] workflows) { mWorkflows = workflows; }
        public IEnumerator GetEnumerator() { return mWorkflows.GetEnumerator(); }
    }

    public class SPWorkflowManager : IDisposable
    {
        // Workflow instances by list and item.
        private static readonly Dictionary<Guid, Dictionary<int, List<SPWorkflow>>> mInstances = new Dictionary<Guid, Dictionary<int, List<SPWorkflow>>>();

        internal static SPWorkflow[] Of(SPListItem item)
        {
            lock (Store.Sync)
            {
                Dictionary<int, List<SPWorkflow>> byItem;
                List<SPWorkflow> workflows;
                return mInstances.TryGetValue(item.ParentList.ID, out byItem) && byItem.TryGetValue(item.ID, out workflows) ? workflows.ToArray() : new SPWorkflow[0];
            }
        }

        internal static SPWorkflow Find(Guid instanceId)
        {
            lock (Store.Sync)
                return mInstances.Values.SelectMany(it => it.Values).SelectMany(it => it).FirstOrDefault(it => it.InstanceId == instanceId);
        }

        public SPWorkflow StartWorkflow(SPListItem item, SPWorkflowAssociation association, string eventData, bool isAutoStart)
        {
            if (!association.Enabled) throw new SPException("The workflow association " + association.Name + " is not enabled.");
            var workflow = new SPWorkflow(item, association, eventData);
            lock (Store.Sync)
            {
                Dictionary<int, List<SPWorkflow>> byItem;
                if (!mInstances.TryGetValue(item.ParentList.ID, out byItem)) mInstances[item.ParentList.ID] = byItem = new Dictionary<int, List<SPWorkflow>>();
                List<SPWorkflow> workflows;
                if (!byItem.TryGetValue(item.ID, out workflows)) byItem[item.ID] = workflows = new List<SPWorkflow>();
                workflows.Add(workflow);
            }
            return workflow;
        }

        /// <summary>
        /// Each instance here is created Completed and IsCompleted is then true, so this never
        /// changes a state; SharePoint's CancelWorkflow cancels a workflow that is still running.
        /// </summary>
        public static void CancelWorkflow(SPWorkflow workflow)
        {
            lock (Store.Sync)
                if (!workflow.IsCompleted) workflow.InternalState = SPWorkflowState.Cancelled;
        }

        public void Dispose() { }
    }
}
