namespace NorraNo.ControlTemplates.NorraNo
{

    public partial class UserControlMain
    {
        protected global::System.Web.UI.WebControls.HiddenField hidWebRelativeUrl;
        protected global::System.Web.UI.WebControls.Table tblWarning;
        protected global::System.Web.UI.WebControls.Label lblWarning;
        protected global::System.Web.UI.WebControls.Table tblMain;
        protected global::System.Web.UI.WebControls.Label lblTasksInfoTotal;
        protected global::System.Web.UI.WebControls.Label lblTasksInfoStarted;
        protected global::System.Web.UI.WebControls.Label lblTasksInfoRestarted;
        protected global::System.Web.UI.WebControls.Label lblTasksInfoError;
        protected global::System.Web.UI.WebControls.Label lblTasksInfoCompleted;
        protected global::System.Web.UI.WebControls.Label lblLogInfoLinesToday;
        protected global::System.Web.UI.WebControls.DropDownList cmbLogLevel;
        protected global::System.Web.UI.WebControls.TextBox txtMaximumDays;
        protected global::System.Web.UI.WebControls.Label lblTxtMaximumDaysError;
        protected global::System.Web.UI.WebControls.TextBox txtMaximumLines;
        protected global::System.Web.UI.WebControls.Label lblTxtMaximumLinesError;
        protected global::System.Web.UI.WebControls.TextBox txtWorkflowsCountInParallel;
        protected global::System.Web.UI.WebControls.Label lblWorkflowsCountInParallelError;
        protected global::System.Web.UI.WebControls.TextBox txtDelayBetweenRunningWorkflows;
        protected global::System.Web.UI.WebControls.Label lblDelayBetweenRunningWorkflowsError;
    }

}
