namespace NorraNo.ControlTemplates.NorraNo
{

    public partial class ControlDateTime
    {
        protected global::System.Web.UI.WebControls.Table Table4;
        protected global::System.Web.UI.WebControls.TableCell tblCellDate;
        protected global::Microsoft.SharePoint.WebControls.DateTimeControl crlDate;
        protected global::System.Web.UI.WebControls.TableCell tblCellMonths;
        protected global::System.Web.UI.WebControls.DropDownList cmbMonths;
        protected global::System.Web.UI.WebControls.TableCell tblCellDays;
        protected global::System.Web.UI.WebControls.DropDownList cmbDays;
        protected global::System.Web.UI.WebControls.TableCell tblCellHours;
        protected global::System.Web.UI.WebControls.DropDownList cmbHours;
        protected global::System.Web.UI.WebControls.TableCell tblCellMinutes;
        protected global::System.Web.UI.WebControls.DropDownList cmbMinutes;
        protected global::System.Web.UI.WebControls.Label lblError;
    }

}
