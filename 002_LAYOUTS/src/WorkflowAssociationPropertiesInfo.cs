/*
 * Plain data describing workflow association parameters for a content type ID. Each parameter
 * carries its name, its type and value type, a default and choices as string pairs, an optional
 * people-group ID (null when absent) and a selection set.
 */
using System;

namespace NorraNo
{
    public class WorkflowAssociationPropertiesInfo
    {
        public String mContentTypeId;
        public WorkflowAssociationParameterInfo[] mWorkflowAssociationParameterInfos;
    }

    public class WorkflowAssociationParameterInfo
    {
        public String mName;
        public String mType;
        public String mValueType;
        public ValuesGroup<String, String> mDefaultValue;
        public ValuesGroup<String, String>[] mChoices;
        public int? mSharepointPeopleGroupId;
        public String mSelectionSet;
    }
}
