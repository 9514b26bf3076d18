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
    public partial class Shared
    {
    }
}
