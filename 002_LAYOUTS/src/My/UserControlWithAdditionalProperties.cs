/*
 * Base user control that exposes the current SharePoint site, web, web application, request and
 * parsed page parameters, each read fresh from the current context on every access. Its OnLoad
 * runs SiteAndWebDispose.Dispose() and then the normal load, and any exception from either goes to
 * ProcessError, which logs it and hands the message to the mFuncExecuteOnLoadError callback.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Xml.XPath;
using System.Collections.Generic;
using Microsoft.SharePoint.Workflow;
using System.Threading;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Microsoft.SharePoint.WebControls;
using My;

namespace My
{
    public class UserControlWithAdditionalProperties : UserControl
    {
        /// <summary>
        /// Set by the caller to receive the exception message when loading fails.
        /// </summary>
        public Action<string> mFuncExecuteOnLoadError;

        public SPSite mSPSiteCurrent
        {
            get
            {
                return SPContext.Current.Site;
            }
        }
        public SPWeb mSPWebCurrent
        {
            get
            {
                var spWeb = SPContext.Current.Web;
                // A postback's updates keep SharePoint's form digest check.
                spWeb.AllowUnsafeUpdates = Request.HttpMethod == "GET";
                return spWeb;
            }
        }
        public SPWebApplication mSPWebApplicationCurrent
        {
            get
            {
                return mSPSiteCurrent.WebApplication;
            }
        }
        public HttpRequest Request
        {
            get
            {
                return HttpContext.Current.Request;
            }
        }
        /// <summary>
        /// Calls Shared.GetPageParams on every access, so nothing is cached between reads.
        /// </summary>
        public Dictionary<string, string> mPageParameters
        {
            get
            {
                return Shared.GetPageParams(Request);
            }
        }
        protected override void OnLoad(EventArgs e)
        {
            try
            {
                SiteAndWebDispose.Dispose();
                base.OnLoad(e);
            }
            catch (Exception ex)
            {
                ProcessError(ex);
            }
        }
        protected void ProcessError(Exception exception)
        {
            // ThreadAbortException is skipped because Response.Redirect and Response.End end the
            // request by raising it, which is not a load failure.
            if (!(exception is System.Threading.ThreadAbortException))
            {
                var url = "";
                // Reading the URL is guarded so that a failure here cannot keep the original
                // exception out of the log.
                try
                {
                    url = Request.Url.AbsoluteUri;
                }
                catch { }
                Shared.LogOSWriteError("Load page." + Environment.NewLine + "requestUrl=" + url, exception);
                // Any exception from the callback is logged under its own message instead of
                // propagating out of OnLoad.
                try
                {
                    mFuncExecuteOnLoadError(exception.Message);
                }
                catch (Exception ex)
                {
                    Shared.LogOSWriteError("Load page. ProcessError." + Environment.NewLine + "requestUrl=" + url, ex);
                }
            }
        }
    }
}
