/*
 * Adds an HTML snippet to the form of certain SharePoint pages. Init hooks
 * PreRequestHandlerExecute, which skips .asmx and owssvr.dll requests and, when the request's
 * handler is a Page, attaches OnPreRender to that page. OnPreRender runs with elevated privileges
 * and checks whether the page URL contains "norrano" or "harepoint workflow scheduler", ignoring
 * case. When it does and the current site reports UI version 12, OnPreRender appends a
 * LiteralControl built from Resources.Html to the form. Exceptions in either handler are logged
 * through My.Shared.LogOSWriteError and are not rethrown, so the request carries on.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using System.Web.UI.WebControls;
using NorraNo.Properties;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace NorraNo.HttpModules
{
    internal class NorraNoHttpModule : IHttpModule
    {
        #region IHttpModule Members
        public void Dispose()
        {
        }

        public void Init(HttpApplication context)
        {
            context.PreRequestHandlerExecute += this.OnPreRequestHandlerExecute;
        }
        #endregion

        void OnPreRequestHandlerExecute(object sender, EventArgs args)
        {
            try
            {
                if (sender is HttpApplication)
                {
                    HttpApplication httpApplication = (HttpApplication)sender;

                    string absoluteUri = httpApplication.Request.Url.AbsoluteUri.ToLower();

                    // The URL was lowercased, so these checks ignore case; web service and
                    // owssvr.dll requests never get the PreRender hook.
                    if (absoluteUri.EndsWith(".asmx") || absoluteUri.Contains("owssvr.dll"))
                    {
                        return;
                    }

                    // The handler is attached per page at this stage because only now is the
                    // request's handler object available; non-page handlers are left alone.
                    if (httpApplication.Context.Handler is Page)
                    {
                        ((Page)httpApplication.Context.Handler).PreRender += this.OnPreRender;
                    }
                }
            }
            catch (Exception e)
            {
                My.Shared.LogOSWriteError("Http module OnPreRequestHandlerExecute.", e);
            }
        }

        void OnPreRender(object sender, EventArgs args)
        {
            var codeToRunElevated = new SPSecurity.CodeToRunElevated(delegate()
            {
                try
                {
                    var page = sender as Page;
                    if (page != null)
                    {
                        var form = page.Form;
                        if (form != null)
                        {
                            var requestPath = My.Shared.GetPageUrl(page.Request).ToLower();

                            var allowedPages = new[] { "NorraNo", "HarePoint Workflow Scheduler" };

                            // Both sides are lowercased, so "NorraNo" matches a path like
                            // "/_layouts/norrano/pagemainweb.aspx", giving found = 1.
                            var allowedPagesLower = allowedPages.Select(it => it.ToLower()).ToArray();

                            var found = allowedPagesLower.Where(it => requestPath.Contains(it)).Count();

                            if (found > 0)
                            {
                                // The snippet is added only when a SharePoint context exists and
                                // the site's UI version is 12; otherwise the matched page is left
                                // unchanged.
                                if ((SPContext.Current != null) && (My.Shared.GetSharepointUIVersion(SPContext.Current.Site) == 12))
                                {
                                    form.Controls.Add(new LiteralControl(My.Shared.StringFormat(Resources.Html, "NorraNo", My.Shared.GetLayoutsFolderRealtivePath())));
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    My.Shared.LogOSWriteError("Http module OnPreRender", e);
                }
            });

            // This outer catch logs failures raised by the elevation call itself, which the
            // delegate's own catch cannot see.
            try
            {
                SPSecurity.RunWithElevatedPrivileges(codeToRunElevated);
            }
            catch (Exception e)
            {
                My.Shared.LogOSWriteError("Http module OnPreRender", e);
            }
        }
    }
}
