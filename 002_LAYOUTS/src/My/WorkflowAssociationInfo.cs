/*
 * Holds a workflow association together with its list, its content type and whether it is a site
 * or list workflow.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;

namespace My
{
    public class WorkflowAssociationInfo
    {
        public SPWorkflowAssociation mSPWorkflowAssociation;
        public SPList mSPList;
        public SPContentType mSPContentType;
        public WorkflowType mWorkflowType; 

        /// <summary>
        /// Compares workflow type, list ID and content type ID and ignores the association itself.
        /// Two nulls count as equal, and one null against one value counts as unequal. Throws if a
        /// or b is null.
        /// </summary>
        public static bool EqualsWithoutAssociation(WorkflowAssociationInfo a, WorkflowAssociationInfo b)
        {
            return a.mWorkflowType == b.mWorkflowType &&
                   (a.mSPList == null ? b.mSPList == null : b.mSPList != null && a.mSPList.ID == b.mSPList.ID) &&
                   (a.mSPContentType == null ? b.mSPContentType == null : b.mSPContentType != null && a.mSPContentType.Id == b.mSPContentType.Id);
        }
    }
}
