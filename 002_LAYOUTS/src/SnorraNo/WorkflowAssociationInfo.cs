using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;

namespace NorraNo
{
    public class WorkflowAssociationInfo
    {
        public SPWorkflowAssociation mSPWorkflowAssociation;
        public SPList mSPList;
        public SPContentType mSPContentType;
        public WorkflowType mWorkflowType; 
    }
}
