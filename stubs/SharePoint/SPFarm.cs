// Stand-in for SharePoint 2007 (Microsoft.SharePoint.Administration): the farm, its servers, timer service,
// web service, web applications, job definitions and web.config modifications, kept in memory.
// Only the members that NorraNo and altarel call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public class SPPersistedObject
    {
        public SPPersistedObject() { }
        public SPPersistedObject(string name, SPPersistedObject parent) { Name = name; Parent = parent; }
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public string Name { get; set; }
        public SPPersistedObject Parent { get; internal set; }
        public Hashtable Properties { get; } = new Hashtable();
        /// <summary>
        /// Update and Delete do nothing in this stub, where SharePoint writes the object to, or
        /// removes it from, the configuration database; SPJobDefinition overrides both to change
        /// its parent's collection.
        /// </summary>
        public virtual void Update() { }
        public virtual void Delete() { }
    }

    public class SPPersistedObjectCollection<T> : IEnumerable<T> where T : SPPersistedObject
    {
        internal readonly List<T> mItems = new List<T>();
        public int Count { get { lock (Store.Sync) return mItems.Count; } }
        public T this[Guid id] { get { lock (Store.Sync) return mItems.FirstOrDefault(it => it.Id == id); } }
        public T this[string name] { get { lock (Store.Sync) return mItems.FirstOrDefault(it => it.Name == name); } }
        public IEnumerator<T> GetEnumerator() { lock (Store.Sync) return mItems.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPFarm : SPPersistedObject
    {
        private static SPFarm mLocal;
        private static string mLocalPath;

        // The farm this machine belongs to: the one the farm description file named by SHAREPOINT_FARM describes,
        // read once a path; null where the setting or the file is missing.
        public static SPFarm Local
        {
            get
            {
                var path = Settings.GetPath(FarmDescription.mSetting);
                lock (Store.Sync)
                {
                    if (path != mLocalPath)
                    {
                        mLocalPath = path;
                        mLocal = null;
                        mLocal = string.IsNullOrEmpty(path) || !System.IO.File.Exists(path) ? null : FarmDescription.Load(path);
                        if (mLocal != null) FarmDescription.Activate(mLocal);
                    }
                    return mLocal;
                }
            }
        }

        internal System.Xml.XmlElement mDescription;

        public SPTimerService TimerService { get; }
        public SPWebService WebService { get; }
        public SPPersistedObjectCollection<SPServer> Servers { get; } = new SPPersistedObjectCollection<SPServer>();
        public SPPersistedObjectCollection<SPSolution> Solutions { get; } = new SPPersistedObjectCollection<SPSolution>();
        public IEnumerable Services { get { return new SPService[] { TimerService, WebService }; } }

        internal SPFarm()
        {
            Name = "SharePoint_Config";
            TimerService = new SPTimerService(this);
            WebService = new SPWebService(this);
        }
    }

    public class SPServer : SPPersistedObject
    {
        internal SPServer(string name, SPFarm farm) : base(name, farm) { }
        public string DisplayName { get { return Name; } }
    }

    public class SPService : SPPersistedObject
    {
        internal SPService(string name, SPFarm farm) : base(name, farm) { }
        public SPFarm Farm { get { return (SPFarm)Parent; } }
        public SPPersistedObjectCollection<SPJobDefinition> JobDefinitions { get; } = new SPPersistedObjectCollection<SPJobDefinition>();
    }

    public class SPServiceInstance : SPPersistedObject
    {
        internal SPServiceInstance(SPServer server, SPService service) : base(service.Name, server) { Service = service; }
        public SPServer Server { get { return (SPServer)Parent; } }
        public SPService Service { get; }
    }

    public class SPTimerServiceInstance : SPServiceInstance
    {
        // The state of the Windows service behind the instance (System.ServiceProcess.ServiceController acts on it).
        internal System.ServiceProcess.ServiceControllerStatus mStatus;
        internal bool mDisabled;

        internal SPTimerServiceInstance(SPServer server, SPTimerService service) : base(server, service) { }
    }

    public class SPTimerService : SPService
    {
        // The Windows service's name of SharePoint 2007's timer service.
        internal SPTimerService(SPFarm farm) : base("SPTimerV3", farm) { }
        public SPPersistedObjectCollection<SPTimerServiceInstance> Instances { get; } = new SPPersistedObjectCollection<SPTimerServiceInstance>();
    }

    public class SPWebService : SPService
    {
        internal SPWebService(SPFarm farm) : base("", farm) { }

        public static SPWebService ContentService { get { return SPFarm.Local == null ? null : SPFarm.Local.WebService; } }
        /// <summary>
        /// In this stub this is the same service as ContentService, while in SharePoint the
        /// administration service is a separate web service that hosts Central Administration.
        /// </summary>
        public static SPWebService AdministrationService { get { return ContentService; } }

        public SPPersistedObjectCollection<SPWebApplication> WebApplications { get; } = new SPPersistedObjectCollection<SPWebApplication>();

        // Applies every web application's modifications to its web.config record.
        public void ApplyWebConfigModifications()
        {
            // Only the in-memory record changes and no web.config file is written, unlike
            // SharePoint, which applies the modifications to each server's web.config.
            lock (Store.Sync)
                foreach (var webApplication in WebApplications.mItems)
                    webApplication.mAppliedWebConfigModifications = webApplication.WebConfigModifications.ToList();
        }
    }

    public enum SPUrlZone
    {
        Default,
        Intranet,
        Internet,
        Custom,
        Extranet
    }

    public class SPWebApplication : SPPersistedObject
    {
        internal readonly List<SiteData> mSites = new List<SiteData>();
        internal List<SPWebConfigModification> mAppliedWebConfigModifications = new List<SPWebConfigModification>();
        private readonly Uri mUrl;

        internal SPWebApplication(string name, string url, SPWebService service) : base(name, service)
        {
            mUrl = new Uri(url.TrimEnd('/') + "/");
            Features = new SPFeatureCollection(this);
        }

        public static SPWebApplication Lookup(Uri requestUri)
        {
            var farm = SPFarm.Local;
            if (farm == null) return null;
            return farm.WebService.WebApplications.FirstOrDefault(it => SPWeb.IsUnder(requestUri.AbsoluteUri, it.mUrl.AbsoluteUri));
        }

        internal static SiteData[] AllSites()
        {
            var farm = SPFarm.Local;
            if (farm == null) return new SiteData[0];
            lock (Store.Sync) return farm.WebService.WebApplications.mItems.SelectMany(it => it.mSites).ToArray();
        }

        public SPFarm Farm { get { return (SPFarm)Parent.Parent; } }
        public SPWebService WebService { get { return (SPWebService)Parent; } }
        public virtual bool IsAdministrationWebApplication { get { return false; } }
        public SPPersistedObjectCollection<SPJobDefinition> JobDefinitions { get; } = new SPPersistedObjectCollection<SPJobDefinition>();
        public SPFeatureCollection Features { get; }
        public Collection<SPWebConfigModification> WebConfigModifications { get; } = new Collection<SPWebConfigModification>();
        public SPSiteCollection Sites { get { lock (Store.Sync) return new SPSiteCollection(mSites.ToArray()); } }

        /// <summary>
        /// The zone is ignored and the single URL is returned, whereas SharePoint gives the
        /// alternate access URL set for that zone.
        /// </summary>
        public Uri GetResponseUri(SPUrlZone zone) { return mUrl; }
        public override void Update() { }
    }

    public class SPAdministrationWebApplication : SPWebApplication
    {
        internal SPAdministrationWebApplication(string url, SPWebService service) : base("SharePoint Central Administration v3", url, service) { }
        public static SPAdministrationWebApplication Local { get; internal set; }
        public override bool IsAdministrationWebApplication { get { return true; } }
    }

    public class SPSiteCollection : IEnumerable
    {
        private readonly SiteData[] mSites;
        internal SPSiteCollection(SiteData[] sites) { mSites = sites; }
        public int Count { get { return mSites.Length; } }
        public SPSite this[int index] { get { return new SPSite(mSites[index], null); } }
        public IEnumerator GetEnumerator() { return mSites.Select(it => new SPSite(it, null)).ToArray().GetEnumerator(); }
    }

    public class SPSolution : SPPersistedObject
    {
        public Collection<SPWebApplication> DeployedWebApplications { get; } = new Collection<SPWebApplication>();
    }

    public enum SPJobLockType
    {
        None,
        ContentDatabase,
        Job
    }

    public class SPJobDefinition : SPPersistedObject
    {
        public SPJobDefinition() { }
        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType) : base(name, webApplication)
        {
            WebApplication = webApplication; Server = server; LockType = lockType;
        }
        public SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType) : base(name, service)
        {
            Server = server; LockType = lockType;
        }

        public SPWebApplication WebApplication { get; }
        public SPServer Server { get; }
        public SPJobLockType LockType { get; }
        public string Title { get { return Name; } }
        public SPSchedule Schedule { get; set; }
        public bool IsDisabled { get; set; }
        public DateTime LastRunTime { get; internal set; }

        public virtual void Execute(Guid targetInstanceId) { }

        // Registers the job with its parent (a web application or a service); a job of the same name is replaced.
        public override void Update()
        {
            var jobs = Jobs();
            lock (Store.Sync)
            {
                jobs.mItems.RemoveAll(it => it != this && it.Name == Name);
                if (!jobs.mItems.Contains(this)) jobs.mItems.Add(this);
            }
        }

        public override void Delete()
        {
            var jobs = Jobs();
            lock (Store.Sync) jobs.mItems.Remove(this);
        }

        private SPPersistedObjectCollection<SPJobDefinition> Jobs()
        {
            var webApplication = Parent as SPWebApplication;
            return webApplication != null ? webApplication.JobDefinitions : ((SPService)Parent).JobDefinitions;
        }
    }

    public abstract class SPSchedule
    {
    }

    public class SPMinuteSchedule : SPSchedule
    {
        public int BeginSecond { get; set; }
        public int EndSecond { get; set; }
        public int Interval { get; set; }
    }

    public class SPDailySchedule : SPSchedule
    {
        public int BeginHour { get; set; }
        public int BeginMinute { get; set; }
        public int BeginSecond { get; set; }
        public int EndHour { get; set; }
        public int EndMinute { get; set; }
        public int EndSecond { get; set; }
    }

    public class SPWebConfigModification
    {
        public enum SPWebConfigModificationType
        {
            EnsureChildNode,
            EnsureAttribute,
            EnsureSection
        }

        public string Name { get; set; }
        public string Owner { get; set; }
        public string Path { get; set; }
        public uint Sequence { get; set; }
        public SPWebConfigModificationType Type { get; set; }
        public string Value { get; set; }
    }
}
