// Stand-in for SharePoint 2007's configuration database: the farm is read from a farm description file
// (XML, named by the SHAREPOINT_FARM setting). <Farm> holds <Server Name="…" TimerService="Running|Stopped|Disabled"/>
// (a server without TimerService has no timer service instance).
using System;
using System.ServiceProcess;
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    internal static class FarmDescription
    {
        internal const string mSetting = "SHAREPOINT_FARM";

        internal static SPFarm Load(string path)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            var farm = new SPFarm();
            foreach (XmlElement server in doc.DocumentElement.SelectNodes("Server"))
            {
                var spServer = new SPServer(server.GetAttribute("Name"), farm);
                farm.Servers.mItems.Add(spServer);
                if (!server.HasAttribute("TimerService")) continue;
                var state = server.GetAttribute("TimerService");
                var instance = new SPTimerServiceInstance(spServer, farm.TimerService)
                {
                    mDisabled = state == "Disabled",
                    mStatus = state == "Disabled" ? ServiceControllerStatus.Stopped : (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), state)
                };
                farm.TimerService.Instances.mItems.Add(instance);
            }
            return farm;
        }
    }
}
