using Microsoft.SharePoint;
using System.Xml.XPath;
using Microsoft.SharePoint.Administration;
using Microsoft.Web.CommandUI;
using Microsoft.Office.Word.Server.Service;
using Microsoft.Office.Word.Server.Conversions;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Web;
using System.Security.Principal;
using System.Web.UI;
using Microsoft.SharePoint.Security;
using System.Web.UI.WebControls;
using System.ServiceModel.Web;
using System.Security.Cryptography;
using Microsoft.SharePoint.Administration.Health;

namespace My
{
    public static partial class Consts
    {
    }
}
