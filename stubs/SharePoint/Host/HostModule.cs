// Stand-in for SharePoint 2007's part around the hosted code in ASP.NET: at application start the farm is read and
// its features activated, and the timer service starts; each request gets its SPContext (the site collection and
// web whose URL is the longest prefix of the request's); a list's pages are served at SharePoint's own URLs.
using System;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.StandIn
{
    public class HostModule : IHttpModule
    {
        private static readonly object mStartSync = new object();
        private static bool mStarted;

        public void Init(HttpApplication application)
        {
            lock (mStartSync)
            {
                if (!mStarted)
                {
                    mStarted = true;
                    HostingEnvironment.RegisterVirtualPathProvider(new ListPagesPathProvider());
                    if (SPFarm.Local != null) TimerService.Start(SPFarm.Local);
                }
            }
            application.BeginRequest += (sender, e) => BeginRequest(application.Context);
        }

        public void Dispose() { }

        private static void BeginRequest(HttpContext context)
        {
            var path = HttpUtility.UrlDecode(context.Request.Path);
            var web = FindWeb(path);
            if (web == null) return;
            context.Items[SPContext.mItemKey] = new SPContext { Site = web.Site, Web = web };

            // A list's folder URL opens its default view, as SharePoint does.
            var list = ListPagesPathProvider.FindList(web, path);
            if (list != null && !path.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
                context.Response.Redirect(web.ServerRelativeUrl.TrimEnd('/') + "/" + list.RootFolderUrl + "/AllItems.aspx" + context.Request.Url.Query, true);
        }

        // The web whose server-relative URL is the longest prefix of the path.
        internal static SPWeb FindWeb(string path)
        {
            return SPWebApplication.AllSites().SelectMany(it => { lock (Store.Sync) return it.Webs.ToArray(); })
                .Where(it => path.Equals(it.ServerRelativeUrl, StringComparison.OrdinalIgnoreCase) || path.StartsWith(it.ServerRelativeUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(it => it.ServerRelativeUrl.Length).FirstOrDefault();
        }
    }

    // SharePoint's timer service: runs each job definition of each web application when its schedule is due
    // (SPMinuteSchedule every Interval minutes, SPDailySchedule once a day between BeginHour and EndHour); disabled ones are skipped.
    internal static class TimerService
    {
        internal static void Start(SPFarm farm)
        {
            new Thread(() =>
            {
                while (true)
                {
                    foreach (var job in farm.WebService.WebApplications.SelectMany(it => it.JobDefinitions).ToArray())
                        if (!job.IsDisabled && IsDue(job.Schedule, job.LastRunTime, DateTime.Now))
                        {
                            job.LastRunTime = DateTime.Now;
                            try { job.Execute(Guid.Empty); }
                            catch (Exception e) { Console.Error.WriteLine("Timer job " + job.Name + ": " + e); }
                        }
                    Thread.Sleep(1000);
                }
            }) { IsBackground = true, Name = "SharePoint Timer" }.Start();
        }

        internal static bool IsDue(SPSchedule schedule, DateTime lastRun, DateTime now)
        {
            var minute = schedule as SPMinuteSchedule;
            if (minute != null)
                return now.Second >= minute.BeginSecond && (now - lastRun).TotalMinutes >= Math.Max(1, minute.Interval) - 1.0 / 60 && now.Minute != lastRun.Minute;
            var daily = schedule as SPDailySchedule;
            if (daily != null)
            {
                var begin = now.Date.AddHours(daily.BeginHour).AddMinutes(daily.BeginMinute);
                var end = now.Date.AddHours(daily.EndHour).AddMinutes(daily.EndMinute).AddSeconds(daily.EndSecond);
                return lastRun.Date != now.Date && now >= begin && now <= end;
            }
            return false;
        }
    }
}
