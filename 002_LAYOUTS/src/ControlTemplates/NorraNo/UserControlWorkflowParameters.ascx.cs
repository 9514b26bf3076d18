/*
 * Renders one input row per workflow association parameter of the new-item control that opened
 * this dialog, and on save writes the entered values back to that control. Page_Load builds each
 * row's editors from the parameter's value type and the value currently stored for it, and keeps
 * one getter delegate per parameter in mWorkflowParametersGetValues at the same index.
 * btnSave_Click runs after Page_Load on the same request, calls every getter to rebuild the
 * name-to-value dictionary, regenerates the event data XML, and closes the dialog. All shared
 * state lives on the UserControlNewItem instance found through the page's StaticVariablesGuid
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;


namespace NorraNo.ControlTemplates.NorraNo
{
    using My;

    public class UserControlWorkflowParameters : My.UserControlWithCheckRightsAndAdditionalProperties
    {
        protected Table Table1;
        protected Table tblPageItems;
        protected Button btnSave;
        protected Label Label1;
        protected Button btnCancel;

        /// <summary>
        /// Looks up the opening UserControlNewItem by the StaticVariablesGuid page parameter on
        /// every access, so reads and writes in this dialog go to that control's state rather than
        /// to a copy held here.
        /// </summary>
        private UserControlNewItem UserControlNewItemCurrent
        {
            get { return UserControlNewItem.mStaticVariables.GetVariables(Shared.GetPageParams(this.Request)["StaticVariablesGuid"]).Current; }
        }

        private WorkflowAssociationParameterInfo[] mWorkflowAssociationParameterInfos
        {
            get { return UserControlNewItemCurrent.mWorkflowAssociationPropertiesInfo.mWorkflowAssociationParameterInfos; }
        }

        /// <summary>
        /// Indexed in step with mWorkflowAssociationParameterInfos; each entry reads the current
        /// value out of the controls built for that parameter and returns it with an empty first
        /// element.
        /// </summary>
        private Func<My.ValuesGroup<string, string>>[] mWorkflowParametersGetValues;

        /// <summary>
        /// Runs on every request, postbacks included, so the dynamically created controls and the
        /// delegates that capture them exist again before btnSave_Click reads them.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            var selectedWorkflowInfo = UserControlNewItemCurrent.mSelectedWorkflowInfo;
            mWorkflowParametersGetValues = new Func<ValuesGroup<string, string>>[mWorkflowAssociationParameterInfos.Length];
            var trs = new List<TableRow>();

            for (int ind = 0; ind < mWorkflowAssociationParameterInfos.Length; ind++)
            {
                WorkflowAssociationParameterInfo workflowParameter = mWorkflowAssociationParameterInfos[ind];
                var name = workflowParameter.mName;
                var displayName = workflowParameter.mDisplayName;
                var valueType = workflowParameter.mValueType;
                var type = workflowParameter.mType;
                // Each parameter's name must be a key in mWorkflowParamValues; its second element
                // holds the stored value as a string.
                var workflowParameterValue = UserControlNewItemCurrent.mWorkflowParamValues[name];
                var sharepointPeopleGroupId = workflowParameter.mSharepointPeopleGroupId;
                var choices = workflowParameter.mChoices;
                var selectionSet = workflowParameter.mSelectionSet;

                // Placeholder shown when the value type matches none of the branches below.
                Control[] controls = new Control[] { new Label() { Text = "NULL" } };

                if (valueType == typeof(string).FullName)
                {
                    switch (type)
                    {
                        case "Choice":
                            var cmb = new DropDownList();
                            // A leading empty item lets the field show no choice.
                            cmb.Items.Add(new ListItem() { Text = "", Value = "" });
                            cmb.Items.AddRange(choices.Select(it => new ListItem() { Text = it.mVal1, Value = it.mVal2 }).ToArray());
                            // Selects the item whose value equals the stored value; IndexOf of a
                            // missing match gives -1, which clears the selection. For example,
                            // choices ("Yes","y") and ("No","n") with stored "n" give items "",
                            // "y", "n" and index 2.
                            cmb.SelectedIndex = cmb.Items.Cast<ListItem>().ToList().IndexOf(cmb.Items.Cast<ListItem>().Where(it => it.Value == workflowParameterValue.mVal2).FirstOrDefault());
                            controls = new[] { cmb };
                            // Returns an empty string when nothing is selected.
                            mWorkflowParametersGetValues[ind] = () => new ValuesGroup<string, string>() { mVal1 = "", mVal2 = cmb.SelectedItem == null ? "" : cmb.SelectedItem.Value };
                            break;

                        default:
                            var txt = new TextBox() { CssClass = "ms-input", Rows = 3, TextMode = TextBoxMode.MultiLine, Text = workflowParameterValue.mVal2 };
                            controls = new[] { txt };
                            mWorkflowParametersGetValues[ind] = () => new ValuesGroup<string, string>() { mVal1 = "", mVal2 = txt.Text };
                            break;
                    }
                }
                else if (valueType == typeof(double).FullName)
                {
                    var txt = new TextBox() { CssClass = "ms-input", Text = workflowParameterValue.mVal2 };
                    controls = new[] { txt };
                    // The typed text is parsed as a double and turned back into a string by
                    // Shared, so the stored form comes from those helpers rather than from the raw
                    // text.
                    mWorkflowParametersGetValues[ind] = () => new ValuesGroup<string, string>() { mVal1 = "", mVal2 = Shared.ToString(Shared.TryParse<double>(txt.Text)) };
                }
                else if (valueType == typeof(bool).FullName)
                {
                    // Booleans are stored as "1" or "0"; any stored value other than "1" leaves
                    // the box unchecked.
                    var chk = new CheckBox() { CssClass = "ms-input", Checked = workflowParameterValue.mVal2 == "1" };
                    controls = new[] { chk };
                    mWorkflowParametersGetValues[ind] = () => new ValuesGroup<string, string>() { mVal1 = "", mVal2 = chk.Checked ? "1" : "0" };
                }
                else if (valueType == typeof(System.DateTime).FullName)
                {
                    // IDs and group names carry the parameter index, so each date parameter gets
                    // its own radio pair; index 2 gives "rbnToday2", "rbnSelectedDateTime2" and
                    // group "grp2".
                    var radioToday = new RadioButton() { ID = "rbnToday" + ind, CssClass = "ms-input", GroupName = "grp" + ind, Text = "Today" };
                    var radioSelectedDateTime = new RadioButton() { ID = "rbnSelectedDateTime" + ind, CssClass = "ms-input", GroupName = "grp" + ind, Text = "Selected date and time" };
                    var dtpSelectedDateTime = (ControlDateTime)LoadControl("~/" + Shared.GetControlsFolderRealtivePath() + "/NorraNo/ControlDateTime.ascx");
                    dtpSelectedDateTime.MonthVisible = false;
                    dtpSelectedDateTime.DaysVisible = false;
                    // The literal "[today]" is stored in place of a concrete date when Today is
                    // chosen.
                    if (workflowParameterValue.mVal2 == "[today]")
                    {
                        radioToday.Checked = true;
                    }
                    else
                    {
                        radioSelectedDateTime.Checked = true;
                        // If the stored string is not a valid ISO 8601 date the exception is
                        // ignored and the picker keeps whatever date it already had.
                        try
                        {
                            dtpSelectedDateTime.SelectedDate = Microsoft.SharePoint.Utilities.SPUtility.CreateDateTimeFromISO8601DateTimeString(workflowParameterValue.mVal2);
                        }
                        catch { }
                    }
                    controls = new Control[] { radioToday, radioSelectedDateTime, dtpSelectedDateTime };
                    // Writes "[today]" or the picker's date as an ISO 8601 string.
                    mWorkflowParametersGetValues[ind] = () => new ValuesGroup<string, string>() { mVal1 = "", mVal2 = radioToday.Checked ? "[today]" : Microsoft.SharePoint.Utilities.SPUtility.CreateISO8601DateTimeFromSystemDateTime(dtpSelectedDateTime.SelectedDate) };
                }

                // Wraps the editors in SharePoint's standard form section: the display name
                // becomes the title and the editors go inside an input form control.
                var inputFormSection = (Microsoft.SharePoint.WebControls.InputFormSection)LoadControl("~/_controltemplates/InputFormSection.ascx");
                inputFormSection.Template_Title = new My.TemplateControl(new[] { new Label() { Text = displayName + ":" } });
                {
                    var inputFormControl = (Microsoft.SharePoint.WebControls.InputFormControl)LoadControl("~/_controltemplates/InputFormControl.ascx");
                    inputFormSection.Template_InputFormControls = new My.TemplateControl(new[] { inputFormControl });
                    inputFormControl.Template_Control = new My.TemplateControl(controls);

                    trs.Add(new TableRow() { Cells = { new TableCell() { Controls = { inputFormSection } } } });
                }
            }
            // Rows are added in parameter order, so row positions match the getter indexes.
            tblPageItems.Rows.AddRange(trs.ToArray());
        }

        protected void btnSave_Click(object sender, EventArgs e)
        {
            // Builds a sequence of indexes 0..n-1 over the parameter infos, calls each index's
            // getter and keys the result by parameter name; ToDictionary throws if two parameters
            // share a name.
            UserControlNewItemCurrent.mWorkflowParamValues = new object[mWorkflowAssociationParameterInfos.Length]
                .Select((it2, ind2) => ind2)
                .Select(ind => new { ind, workflowParameter = mWorkflowAssociationParameterInfos[ind] })
                .Select(a => new { a, selectedValue = mWorkflowParametersGetValues[a.ind]() })
                .Select(p => new ValuesGroup<string, ValuesGroup<string, string>> { mVal1 = p.a.workflowParameter.mName, mVal2 = p.selectedValue })
                .ToDictionary(p => p.mVal1, el => el.mVal2);
            // The event data XML is regenerated from the new values so it stays in step with
            // mWorkflowParamValues.
            UserControlNewItemCurrent.mTxtEventDataText = Shared.GetWorkflowAssociationPropertiesEventDataXmlFromValues(mSPWebCurrent, mListsLevel, mWorkflowAssociationParameterInfos, UserControlNewItemCurrent.mWorkflowParamValues);
            // Saving ends the same way as cancelling, by closing the dialog.
            btnCancel_Click(null, null);
        }

        protected void btnCancel_Click(object sender, EventArgs e)
        {
            // Registers a startup script that closes the dialog when the response loads in the
            // browser.
            JavaScriptBuilder.SetStartupScript(this, Page, JavaScriptBuilder.CodeDoCloseDialog());
        }
    }
}
