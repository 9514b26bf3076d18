// Stand-in for SharePoint 2007's configuration and content databases: the farm is read from a farm description
// file (XML, named by the SHAREPOINT_FARM setting), then the features it names are installed and activated.
//   <Farm>
//     <Server Name="…" TimerService="Running|Stopped|Disabled" />     (no TimerService: no timer service instance)
//     <WebApplication Name="…" Url="http://127.0.0.1:{PORT}/">         ({PORT}: the EXAMPLE_PORT setting, else 8080)
//       <Feature Id="…" />                                             (features to activate, here and below)
//       <Site Url="/">                                                 (site collection; its first Web is the root web)
//         <User Login="…" Name="…" SiteAdmin="TRUE" />                 (the first user is the current user)
//         <Web Url="" Title="…">
//           <Web Url="sub" Title="…" />                                (sub-web)
//           <File Url="Workflows/Approval/Approval.xoml.wfconfig.xml"> the file's text </File>
//           <List Title="…">
//             <Field Name="…" Type="Text|Note|Number|Boolean|DateTime|Choice|URL" />
//             <ContentType ID="0x01…" Name="…"> <Workflow … /> </ContentType>
//             <Workflow Name="…" BaseId="…" Template="…" Declarative="TRUE" AllowManual="TRUE" Enabled="TRUE" />
//             <Item Title="…" field="value" />   <Folder Name="…"> <Item … /> </Folder>
using System;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Xml;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    internal static class FarmDescription
    {
        internal const string mSetting = "SHAREPOINT_FARM";

        internal static SPFarm Load(string path)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            var farm = new SPFarm { mDescription = doc.DocumentElement };
            foreach (XmlElement server in doc.DocumentElement.SelectNodes("Server"))
            {
                var spServer = new SPServer(server.GetAttribute("Name"), farm);
                farm.Servers.mItems.Add(spServer);
                if (!server.HasAttribute("TimerService")) continue;
                var state = server.GetAttribute("TimerService");
                farm.TimerService.Instances.mItems.Add(new SPTimerServiceInstance(spServer, farm.TimerService)
                {
                    mDisabled = state == "Disabled",
                    mStatus = state == "Disabled" ? ServiceControllerStatus.Stopped : (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), state)
                });
            }
            var port = Settings.Get("EXAMPLE_PORT") ?? "8080";
            foreach (XmlElement webApplication in doc.DocumentElement.SelectNodes("WebApplication"))
            {
                var url = webApplication.GetAttribute("Url").Replace("{PORT}", port);
                var spWebApplication = new SPWebApplication(webApplication.GetAttribute("Name").Replace("{PORT}", port), url, farm.WebService);
                farm.WebService.WebApplications.mItems.Add(spWebApplication);
                foreach (XmlElement site in webApplication.SelectNodes("Site"))
                {
                    var rootWeb = (XmlElement)site.SelectSingleNode("Web");
                    var data = SPSite.Create(spWebApplication, Combine(url, site.GetAttribute("Url")), rootWeb.GetAttribute("Title"));
                    foreach (XmlElement user in site.SelectNodes("User"))
                        data.Webs[0].AddUser(user.GetAttribute("Login"), user.GetAttribute("Name"), user.GetAttribute("SiteAdmin") == "TRUE");
                    LoadWeb(data.Webs[0], rootWeb);
                }
            }
            return farm;
        }

        private static void LoadWeb(SPWeb web, XmlElement element)
        {
            foreach (XmlElement file in element.SelectNodes("File"))
            {
                var fileUrl = file.GetAttribute("Url");
                var slash = fileUrl.LastIndexOf('/');
                web.EnsureFolder(fileUrl.Substring(0, slash)).AddFile(fileUrl.Substring(slash + 1), Encoding.UTF8.GetBytes(file.InnerText.Trim()));
            }
            foreach (XmlElement list in element.SelectNodes("List"))
            {
                var title = list.GetAttribute("Title");
                LoadList(web.Lists.Cast<SPList>().FirstOrDefault(it => it.Title == title) ?? web.Lists.GetList(web.Lists.Add(title, "", null), false), list);
            }
            foreach (XmlElement subWeb in element.SelectNodes("Web"))
            {
                SPWeb spSubWeb;
                lock (Store.Sync)
                {
                    spSubWeb = new SPWeb(web.mSite, Combine(web.Url, subWeb.GetAttribute("Url")), subWeb.GetAttribute("Title"));
                    web.mSite.Webs.Add(spSubWeb);
                }
                LoadWeb(spSubWeb, subWeb);
            }
        }

        private static void LoadList(SPList list, XmlElement element)
        {
            foreach (XmlElement field in element.SelectNodes("Field"))
                list.DefaultView.ViewFields.Add(list.Fields.AddFieldAsXml(field.OuterXml));
            foreach (XmlElement contentType in element.SelectNodes("ContentType"))
            {
                var spContentType = new SPContentType(new SPContentTypeId(contentType.GetAttribute("ID")), contentType.GetAttribute("Name"), list);
                list.ContentTypes.Add(spContentType);
                list.ContentTypesEnabled = true;
                LoadWorkflows(spContentType.WorkflowAssociations, contentType);
            }
            LoadWorkflows(list.WorkflowAssociations, element);
            LoadItems(list, element, null);
        }

        private static void LoadWorkflows(SPWorkflowAssociationCollection associations, XmlElement element)
        {
            foreach (XmlElement workflow in element.SelectNodes("Workflow"))
            {
                var association = associations.Add(workflow.GetAttribute("Name"),
                    new SPWorkflowTemplate(new Guid(workflow.GetAttribute("BaseId")), workflow.HasAttribute("Template") ? workflow.GetAttribute("Template") : workflow.GetAttribute("Name")),
                    workflow.GetAttribute("Declarative") == "TRUE");
                association.AllowManual = workflow.GetAttribute("AllowManual") != "FALSE";
                association.Enabled = workflow.GetAttribute("Enabled") != "FALSE";
            }
        }

        private static void LoadItems(SPList list, XmlElement element, string folderUrl)
        {
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>().Where(it => it.Name == "Item" || it.Name == "Folder"))
            {
                SPListItem item;
                if (child.Name == "Folder")
                    item = list.Items.Add(folderUrl, SPFileSystemObjectType.Folder, child.GetAttribute("Name"));
                else
                {
                    item = folderUrl == null ? list.Items.Add() : list.Items.Add(folderUrl, SPFileSystemObjectType.File, null);
                    foreach (XmlAttribute attribute in child.Attributes) item[attribute.Name] = attribute.Value;
                }
                item.Update();
                if (child.Name == "Folder") LoadItems(list, child, (folderUrl ?? list.RootFolderUrl) + "/" + child.GetAttribute("Name"));
            }
        }

        // Installs every deployed feature, then activates the features that the description names, outermost first.
        // A process where no features are deployed (altarel) reads the farm without activating them.
        internal static void Activate(SPFarm farm)
        {
            if (!System.IO.Directory.Exists(SPFeatureDefinition.FeaturesFolder)) return;
            foreach (var definition in SPFeatureDefinition.All())
            {
                var receiver = definition.CreateReceiver();
                if (receiver != null) receiver.FeatureInstalled(new SPFeatureReceiverProperties { Definition = definition });
            }
            foreach (var webApplication in farm.WebService.WebApplications.ToArray())
            {
                var element = farm.mDescription.SelectNodes("WebApplication").Cast<XmlElement>().ElementAt(farm.WebService.WebApplications.mItems.IndexOf(webApplication));
                ActivateFeatures(webApplication.Features, element);
                var sites = element.SelectNodes("Site").Cast<XmlElement>().ToArray();
                for (var i = 0; i < sites.Length; i++)
                {
                    var site = webApplication.mSites[i];
                    ActivateFeatures(site.Features, sites[i]);
                    ActivateWebFeatures(site, (XmlElement)sites[i].SelectSingleNode("Web"), 0);
                }
            }
        }

        private static int ActivateWebFeatures(SiteData site, XmlElement element, int index)
        {
            var web = site.Webs[index];
            ActivateFeatures(web.Features, element);
            foreach (XmlElement subWeb in element.SelectNodes("Web")) index = ActivateWebFeatures(site, subWeb, index + 1);
            return index;
        }

        private static void ActivateFeatures(SPFeatureCollection features, XmlElement element)
        {
            foreach (XmlElement feature in element.SelectNodes("Feature")) features.Add(new Guid(feature.GetAttribute("Id")));
        }

        internal static string Combine(string url, string relative)
        {
            return relative.Trim('/') == "" ? url.TrimEnd('/') : url.TrimEnd('/') + "/" + relative.Trim('/');
        }
    }
}
