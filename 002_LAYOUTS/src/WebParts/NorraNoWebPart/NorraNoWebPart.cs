/*
 * Web part hidden from the toolbox whose only content is the UserControlNewItem user control. The
 * control is loaded from the NorraNo subfolder of the path that
 * My.Shared.GetControlsFolderRealtivePath returns, relative to the application root.
 */
using System.ComponentModel;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace NorraNo.WebParts.NorraNoWebPart
{
    [ToolboxItemAttribute(false)]
    public class NorraNoWebPart : WebPart
    {
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            
            this.Controls.Add(Page.LoadControl("~/" + My.Shared.GetControlsFolderRealtivePath() + "/NorraNo/UserControlNewItem.ascx"));
        }
    }
}
