// Stand-in for SharePoint 2007 (Microsoft.SharePoint): site collections, webs, users, features and
// property bags, kept in memory. Only the members that NorraNo and altarel call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    // Everything the farm holds is guarded by this lock: timer jobs work from several threads at once.
    internal static class Store
    {
        internal static readonly object Sync = new object();
    }

    // The site collection's data; every SPSite opened on it sees the same.
    internal class SiteData
    {
        internal Guid Id = Guid.NewGuid();
        internal string Url;
        internal SPWebApplication WebApplication;
        internal readonly List<SPWeb> Webs = new List<SPWeb>();
        internal readonly List<SPUser> Users = new List<SPUser>();
        internal SPFeatureCollection Features;
        internal readonly List<SPListTemplate> ListTemplates = new List<SPListTemplate>();
        internal readonly List<SPUserCustomAction> CustomActions = new List<SPUserCustomAction>();
    }

    public class SPSite : IDisposable
    {
        internal readonly SiteData mData;
        private readonly SPUserToken mUserToken;

        internal SPSite(SiteData data, SPUserToken userToken) { mData = data; mUserToken = userToken; }
        public SPSite(Guid id) : this(id, null) { }
        public SPSite(Guid id, SPUserToken userToken)
            : this(SPWebApplication.AllSites().FirstOrDefault(it => it.Id == id) ?? throw new FileNotFoundException("The site " + id.ToString("B") + " could not be found."), userToken) { }
        public SPSite(string url)
            : this(SPWebApplication.AllSites().Where(it => SPWeb.IsUnder(url, it.Url)).OrderByDescending(it => it.Url.Length).FirstOrDefault()
                   ?? throw new FileNotFoundException("The site " + url + " could not be found."), null) { }

        public Guid ID { get { return mData.Id; } }
        public string Url { get { return mData.Url; } }
        public string ServerRelativeUrl { get { return SPWeb.RelativeOf(mData.Url); } }
        public string HostName { get { return new Uri(mData.Url).Host; } }
        public SPWebApplication WebApplication { get { return mData.WebApplication; } }
        public SPWeb RootWeb { get { lock (Store.Sync) return mData.Webs[0]; } }
        public SPWebCollection AllWebs { get { lock (Store.Sync) return new SPWebCollection(mData.Webs.ToArray()); } }
        public SPFeatureCollection Features { get { return mData.Features; } }
        public SPUserToken UserToken { get { return mUserToken; } }
        public SPWorkflowManager WorkflowManager { get { return new SPWorkflowManager(); } }

        /// <summary>
        /// Always returns the root web, and the same shared instance each time. SharePoint's
        /// OpenWeb() opens the web at the URL the SPSite was created with and returns a new SPWeb
        /// that the caller disposes.
        /// </summary>
        public SPWeb OpenWeb() { return RootWeb; }
        public SPWeb OpenWeb(Guid id) { return AllWebs[id]; }

        // Nothing is released: the data stays in the farm, and objects stay usable after Dispose.
        public void Dispose() { }

        internal static SiteData Create(SPWebApplication webApplication, string url, string title)
        {
            var data = new SiteData { Url = url.TrimEnd('/'), WebApplication = webApplication };
            data.Features = new SPFeatureCollection(null);
            lock (Store.Sync)
            {
                var rootWeb = new SPWeb(data, data.Url, title);
                data.Webs.Add(rootWeb);
                rootWeb.Lists.mLists.Add(new SPList(rootWeb, "Web Part Gallery", null, "_catalogs/wp"));
                webApplication.mSites.Add(data);
            }
            data.Features.mParent = new SPSite(data, null);
            return data;
        }
    }

    public class SPWebCollection : IEnumerable
    {
        private readonly SPWeb[] mWebs;
        internal SPWebCollection(SPWeb[] webs) { mWebs = webs; }
        public SPWeb this[Guid id] { get { return mWebs.FirstOrDefault(it => it.ID == id) ?? throw new FileNotFoundException("The web " + id.ToString("B") + " could not be found."); } }
        public IEnumerator GetEnumerator() { return mWebs.GetEnumerator(); }
    }

    public class SPWeb : IDisposable
    {
        internal readonly SiteData mSite;
        private readonly Dictionary<string, SPFolder> mFolders = new Dictionary<string, SPFolder>(StringComparer.OrdinalIgnoreCase);

        internal SPWeb(SiteData site, string url, string title)
        {
            mSite = site;
            Url = url.TrimEnd('/');
            Title = title;
            Lists = new SPListCollection(this);
            Features = new SPFeatureCollection(this);
            Properties = new SPPropertyBag();
            RegionalSettings = new SPRegionalSettings();
        }

        public Guid ID { get; } = Guid.NewGuid();
        public string Title { get; set; }
        public string Url { get; }
        public string ServerRelativeUrl { get { return RelativeOf(Url); } }
        public bool IsRootWeb { get { lock (Store.Sync) return mSite.Webs[0] == this; } }
        public SPSite Site { get { return new SPSite(mSite, null); } }
        public SPListCollection Lists { get; }
        public SPFeatureCollection Features { get; }
        internal readonly List<SPListTemplate> mListTemplates = new List<SPListTemplate>();
        internal readonly List<SPUserCustomAction> mCustomActions = new List<SPUserCustomAction>();

        // The web's list templates and its site collection's.
        public SPListTemplateCollection ListTemplates { get { lock (Store.Sync) return new SPListTemplateCollection(mListTemplates.Concat(mSite.ListTemplates).ToArray()); } }
        public SPPropertyBag Properties { get; }
        public SPRegionalSettings RegionalSettings { get; }
        public string Theme { get; set; } = "";
        /// <summary>
        /// This is kept but never read. SharePoint refuses updates during GET requests unless this
        /// is true, but this stub's Update methods do nothing either way.
        /// </summary>
        public bool AllowUnsafeUpdates { get; set; }

        // The stand-in does no sign-in: the current user is the site collection's first user.
        public SPUser CurrentUser { get { lock (Store.Sync) return mSite.Users.FirstOrDefault(); } }
        public SPUserCollection SiteUsers { get { lock (Store.Sync) return new SPUserCollection(mSite.Users.ToArray()); } }

        /// <summary>
        /// Only finds users already added through AddUser and throws SPException for any other
        /// name. SharePoint's EnsureUser adds a valid directory account to the site when it is
        /// missing.
        /// </summary>
        public SPUser EnsureUser(string loginName)
        {
            lock (Store.Sync)
            {
                var user = mSite.Users.FirstOrDefault(it => string.Equals(it.LoginName, loginName, StringComparison.OrdinalIgnoreCase));
                if (user == null) throw new SPException("The user with the specified logon name cannot be found in Active Directory: " + loginName);
                return user;
            }
        }

        internal SPUser AddUser(string loginName, string name, bool isSiteAdmin)
        {
            lock (Store.Sync)
            {
                var user = new SPUser(mSite.Users.Count + 1, loginName, name, isSiteAdmin);
                mSite.Users.Add(user);
                return user;
            }
        }

        // Web-relative or server-relative folder URL; a folder not held reads as not existing.
        public SPFolder GetFolder(string url)
        {
            var relative = WebRelative(url);
            lock (Store.Sync)
            {
                SPFolder folder;
                return mFolders.TryGetValue(relative, out folder) ? folder : new SPFolder(this, relative, false);
            }
        }

        internal SPFolder EnsureFolder(string webRelativeUrl)
        {
            var relative = WebRelative(webRelativeUrl);
            lock (Store.Sync)
            {
                SPFolder folder;
                if (mFolders.TryGetValue(relative, out folder)) return folder;
                folder = new SPFolder(this, relative, true);
                mFolders[relative] = folder;
                var slash = relative.LastIndexOf('/');
                if (slash > 0) EnsureFolder(relative.Substring(0, slash)).mSubFolders.Add(folder);
                return folder;
            }
        }

        public SPList GetList(string url)
        {
            var relative = WebRelative(url);
            var list = Lists.Cast<SPList>().FirstOrDefault(it => string.Equals(it.RootFolderUrl, relative, StringComparison.OrdinalIgnoreCase)
                                                             || relative.StartsWith(it.RootFolderUrl + "/", StringComparison.OrdinalIgnoreCase));
            if (list == null) throw new FileNotFoundException("The list " + url + " could not be found.");
            return list;
        }

        /// <summary>
        /// Does nothing, because Title, Theme and the other properties change in memory as soon as
        /// they are set. SharePoint only writes such changes to the content database when Update is
        /// called.
        /// </summary>
        public void Update() { }
        public void Dispose() { }

        // The item menu's custom actions (EditControlBlock) registered for the item's content type or the list's template.
        internal SPUserCustomAction[] CustomActionsFor(SPList list, SPListItem item)
        {
            var contentType = item.ContentType;
            lock (Store.Sync)
                return mCustomActions.Concat(mSite.CustomActions).Where(it => it.Location == "EditControlBlock" &&
                    (it.RegistrationType == SPUserCustomActionRegistrationType.List && it.RegistrationId == list.mTemplateType.ToString() ||
                     it.RegistrationType == SPUserCustomActionRegistrationType.ContentType && contentType != null &&
                     contentType.Id.ToString().StartsWith(it.RegistrationId, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(it => it.Sequence).ToArray();
        }

        internal string WebRelative(string url)
        {
            var path = url ?? "";
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                path = RelativeOf(path);
            var webPath = ServerRelativeUrl.TrimEnd('/');
            if (webPath.Length > 0 && path.StartsWith(webPath + "/", StringComparison.OrdinalIgnoreCase)) path = path.Substring(webPath.Length);
            return path.Trim('/');
        }

        internal static string RelativeOf(string url)
        {
            var path = new Uri(url).AbsolutePath;
            return path.Length > 1 ? path.TrimEnd('/') : "/";
        }

        internal static bool IsUnder(string url, string baseUrl)
        {
            var a = url.TrimEnd('/');
            var b = baseUrl.TrimEnd('/');
            return a.Equals(b, StringComparison.OrdinalIgnoreCase) || a.StartsWith(b + "/", StringComparison.OrdinalIgnoreCase);
        }
    }

    public class SPRegionalSettings
    {
        public bool Time24 { get; set; } = true;
        public SPTimeZone TimeZone { get; } = new SPTimeZone();
    }

    public class SPTimeZone
    {
        /// <summary>
        /// Converts with the server's own time zone through DateTime.ToLocalTime, not the web's
        /// regional time zone as SharePoint does. A date whose Kind is already Local comes back
        /// unchanged.
        /// </summary>
        public DateTime UTCToLocalTime(DateTime date) { return date.ToLocalTime(); }
    }

    public class SPPropertyBag : StringDictionary
    {
        /// <summary>
        /// Does nothing, because the dictionary itself is the stored state. SharePoint's Update
        /// writes the property bag to the content database.
        /// </summary>
        public void Update() { }
    }

    public class SPUserToken
    {
        internal readonly SPUser mUser;
        internal SPUserToken(SPUser user) { mUser = user; }
    }

    public class SPUser
    {
        internal SPUser(int id, string loginName, string name, bool isSiteAdmin)
        {
            ID = id; LoginName = loginName; Name = name; IsSiteAdmin = isSiteAdmin;
            UserToken = new SPUserToken(this);
        }
        public int ID { get; }
        public string LoginName { get; }
        public string Name { get; }
        public bool IsSiteAdmin { get; }
        public SPUserToken UserToken { get; }
        public override string ToString() { return LoginName; }
    }

    public class SPUserCollection : IEnumerable
    {
        private readonly SPUser[] mUsers;
        internal SPUserCollection(SPUser[] users) { mUsers = users; }
        public IEnumerator GetEnumerator() { return mUsers.GetEnumerator(); }
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
        public SPException(string message, Exception innerException) : base(message, innerException) { }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        // The stand-in has one identity: the code runs as it is.
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode) { secureCode(); }
    }

    public class SPContext
    {
        internal const string mItemKey = "Microsoft.SharePoint.SPContext";

        // The request's context, set by the host for each request; none outside a request.
        public static SPContext Current
        {
            get
            {
                var httpContext = System.Web.HttpContext.Current;
                return httpContext == null ? null : httpContext.Items[mItemKey] as SPContext;
            }
        }

        public SPSite Site { get; internal set; }
        public SPWeb Web { get; internal set; }
    }

    public class SPFolder
    {
        private readonly SPWeb mWeb;
        internal readonly List<SPFolder> mSubFolders = new List<SPFolder>();
        internal readonly List<SPFile> mFiles = new List<SPFile>();

        internal SPFolder(SPWeb web, string webRelativeUrl, bool exists)
        {
            mWeb = web; Url = webRelativeUrl; Exists = exists;
        }

        public bool Exists { get; }
        public string Url { get; }
        public string Name { get { return Url.Substring(Url.LastIndexOf('/') + 1); } }
        public string ServerRelativeUrl { get { return mWeb.ServerRelativeUrl.TrimEnd('/') + "/" + Url; } }
        public SPFolderCollection SubFolders { get { lock (Store.Sync) return new SPFolderCollection(mSubFolders.ToArray()); } }
        public SPFileCollection Files { get { lock (Store.Sync) return new SPFileCollection(mFiles.ToArray()); } }

        internal SPFile AddFile(string name, byte[] content)
        {
            var file = new SPFile(this, name, content);
            lock (Store.Sync) mFiles.Add(file);
            return file;
        }
    }

    public class SPFolderCollection : IEnumerable
    {
        private readonly SPFolder[] mFolders;
        internal SPFolderCollection(SPFolder[] folders) { mFolders = folders; }
        public IEnumerator GetEnumerator() { return mFolders.GetEnumerator(); }
    }

    public class SPFile
    {
        private readonly SPFolder mFolder;
        private readonly byte[] mContent;
        internal SPFile(SPFolder folder, string name, byte[] content) { mFolder = folder; Name = name; mContent = content; }
        public bool Exists { get { return true; } }
        public string Name { get; }
        public string ServerRelativeUrl { get { return mFolder.ServerRelativeUrl + "/" + Name; } }
        public Stream OpenBinaryStream() { return new MemoryStream(mContent, false); }
    }

    public class SPFileCollection : IEnumerable
    {
        private readonly SPFile[] mFiles;
        internal SPFileCollection(SPFile[] files) { mFiles = files; }
        public IEnumerator GetEnumerator() { return mFiles.GetEnumerator(); }
    }
}
