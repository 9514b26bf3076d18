/*
 * Code-behind for an application page derived from LayoutsPageBase; Page_Load is empty, so no
 * server-side logic runs here.
 */
using System;

namespace NorraNo.Layouts.NorraNo
{
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;


    public class PageListItems : LayoutsPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            
        }
    }
}
