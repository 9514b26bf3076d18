namespace NorraNo.ControlTemplates.NorraNo
{
    public partial class ControlAssignmentStages
    {
        protected global::Microsoft.SharePoint.WebControls.PeopleEditor crlPeopleEditor;
        protected global::System.Web.UI.WebControls.DropDownList cmbAssignmentType;
        protected global::System.Web.UI.WebControls.Button btnAdd;
        protected global::System.Web.UI.WebControls.Button btnDelete;
        protected global::System.Web.UI.WebControls.ListBox lstAssignments;
    }
}
