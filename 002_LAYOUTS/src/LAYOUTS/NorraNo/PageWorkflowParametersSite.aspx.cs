/*
 * Layouts page code-behind derived from LayoutsPageBase that declares one protected UserControl
 * field, UserControlMain1, for the page markup to bind, and leaves Page_Load empty.
 */
namespace NorraNo.Layouts.NorraNo
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;
    using System;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    
    public class PageWorkflowParametersSite : LayoutsPageBase
    {
        protected global::System.Web.UI.UserControl UserControlMain1;
        
        protected void Page_Load(object sender, EventArgs e)
        {
            
        }
    }

}
