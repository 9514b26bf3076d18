namespace NorraNo.ControlTemplates.NorraNo
{

    public partial class ControlUrlPicker
    {
        protected global::System.Web.UI.WebControls.TextBox txtUrl;
        protected global::System.Web.UI.WebControls.TextBox txtDescription;
    }

}
