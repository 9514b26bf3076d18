using Microsoft.SharePoint;
using System.Xml.XPath;
using Microsoft.SharePoint.Administration;
using System.Web;
using System.Security.Principal;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Security.Cryptography;

namespace My
{
    public static partial class Consts
    {
        // Prefix of the columns that keep their values when a list is recreated: the lists' columns carry none.
        public const string APP_NAME = "";
    }
}
