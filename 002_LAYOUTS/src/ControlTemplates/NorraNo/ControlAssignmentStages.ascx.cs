/*
 * Edits a list of assignment stages, each pairing people from the people picker with an assignment
 * type chosen in the drop-down. A stage exists only as a list-box item whose Value joins the
 * people XML and the type value with My.Shared.GetDelimiter(1), and AssigmentStageValues packs and
 * unpacks that form. ChoicesAssigments must be set before the AssigmentStageValues setter, because
 * the setter looks up each type's display text in the drop-down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
namespace NorraNo.ControlTemplates.NorraNo
{
    public partial class ControlAssignmentStages : My.UserControlWithCheckRightsAndAdditionalProperties
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }

        public My.ValuesGroup<string, string>[] ChoicesAssigments
        {
            set
            {
                // Fills the drop-down only while it is empty, so setting it again when items
                // already exist adds no duplicates; mVal1 becomes the shown text and mVal2 the
                // value.
                if (cmbAssignmentType.Items.Count == 0)
                {
                    cmbAssignmentType.Items.AddRange(value.Select(it => new ListItem { Text = it.mVal1, Value = it.mVal2 }).ToArray());
                }
            }
        }
        protected void btnAdd_Click(object sender, EventArgs e)
        {
            // Adds nothing when the picker reports an error or no assignment type is selected.
            if (string.IsNullOrEmpty(crlPeopleEditor.ErrorMessage) && cmbAssignmentType.SelectedItem != null)
            {
                var xml = My.Shared.ConvertAccountEntitiesToXmlAccountsInfo(crlPeopleEditor.ResolvedEntities.Cast<PickerEntity>().ToArray());
                lstAssignments.Items.Add(GetListItemAssignment(xml, cmbAssignmentType.SelectedItem.Text, cmbAssignmentType.SelectedItem.Value));
            }
        }
        protected void btnDelete_Click(object sender, EventArgs e)
        {
            if (lstAssignments.SelectedItem != null) lstAssignments.Items.RemoveAt(lstAssignments.SelectedIndex);
        }
        public My.ValuesGroup<string, string>[] AssigmentStageValues
        {
            get
            {
                // Items whose Value does not split into exactly two parts, for example because the
                // people XML itself contains the delimiter, are left out of the result.
                return
                    (from ListItem it in lstAssignments.Items
                    select new { it, tmp = it.Value.Split(new[] { My.Shared.GetDelimiter(1) }, StringSplitOptions.None) })
                    .Where(a => a.tmp.Length == 2)
                    .Select(a => new { a, personsXml = a.tmp[0] })
                    .Select(a => new { a, assigmentType = a.a.tmp[1] })
                    .Select(a => new My.ValuesGroup<string, string> { mVal1 = a.a.personsXml, mVal2 = a.assigmentType }).ToArray();
            }
            set
            {
                // Appends to the existing items rather than replacing them; a type value missing
                // from the drop-down gives a null display name, so that item's text starts with ":
                // ".
                lstAssignments.Items.AddRange((from it in value
                                               select new { it, assignmentTypeDisplayName = cmbAssignmentType.Items.Cast<ListItem>().Where(it2 => it2.Value == it.mVal2).Select(it2 => it2.Text).FirstOrDefault() })
                    .Select(a => GetListItemAssignment(a.it.mVal1, a.assignmentTypeDisplayName, a.it.mVal2)).ToArray());
            }
        }
        private ListItem GetListItemAssignment(string personsXml, string assignmentTypeDisplayName, string assignmentTypeValue)
        {
            var namesString = My.Shared.ArrayToString(My.Shared.ConvertXmlAccountsInfoToAccountIds(personsXml), "; ");
            return new ListItem { Text = assignmentTypeDisplayName + ": " + namesString, Value = personsXml + My.Shared.GetDelimiter(1) + assignmentTypeValue };
        }
    }
}
