/*
 * A web part whose content is a single user control, loaded from the control-template path and
 * added after the base class has created its children.
 */
using System.ComponentModel;
using System.Web.UI;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace NorraNo.WebParts.WebPartNewItem
{
    [ToolboxItemAttribute(false)]
    public class WebPartNewItem : WebPart
    {
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            Controls.Add(Page.LoadControl("~/_CONTROLTEMPLATES/NorraNo/UserControlNewItem.ascx"));
        }
    }
}
