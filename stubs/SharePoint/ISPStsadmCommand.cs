// Stand-in for SharePoint 2007 (Microsoft.SharePoint.StsAdmin): the interface of an stsadm extension command.
using System.Collections.Specialized;

namespace Microsoft.SharePoint.StsAdmin
{
    public interface ISPStsadmCommand
    {
        string GetHelpMessage(string command);
        int Run(string command, StringDictionary keyValues, out string output);
    }
}
