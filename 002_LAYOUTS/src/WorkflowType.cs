/*
 * Distinguishes site workflows from list workflows, as stored in WorkflowAssociationInfo.
 */
using System.Collections.Generic;

namespace NorraNo
{
    public enum WorkflowType
    {
        Site,
        List
    }
}
