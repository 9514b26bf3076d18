/*
 * Helpers for a SharePoint farm solution: formatting view IDs and nested delimiters, null-safe
 * string conversion, finding a solution by a fixed file name and listing web applications across
 * web services. Feature helpers force-remove a feature from sites or webs and optionally add it
 * back. The style helper links a web's theme stylesheets into the page header and adds a script
 * that clears the hosting web part's CSS class.
 */
using System;
using System.Linq;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;


namespace My
{

	public static partial class Shared
	{
		public static string GetListViewGuidWithBrackets(SPView spView) {
			// Format "B" wraps the GUID in braces, and ToUpper turns its hex digits into capitals.
			return spView.ID.ToString("B").ToUpper();
		}

		public static string GetDelimiter(int level) {
			// Level 3 gives "<;;;>"; level 0 or below falls back to one semicolon, "<;>".
			return $"<{new string(';', level > 0 ? level : 1)}>";
		}

		public static string ArrayToString(string[] array, string delimiter) {
			return string.Join(delimiter, array);

		}

		public static string ToString<T>(T obj) {
			return ToString<T>(obj, (it) => it.ToString());
		}

		public static string ToString<T>(T obj, Func<T, string> funcToString) {
			// Null yields an empty string instead of calling the converter; for non-nullable value
			// types the check is always true.
			return (obj != null) ? funcToString(obj) : "";
		}

		public static SPSolution GetThisSolution(SPFarm spFarm) {
			// Name matching ignores case; returns null when no solution matches.
			return spFarm.Solutions.Cast<SPSolution>().Where((it) => it.Name.ToLower() == ("NorraNo.wsp").ToLower()).FirstOrDefault();
		}

		public static SPWebApplication[] GetWebApplicationsOnFarm(SPFarm spFarm) {
			return GetWebApplicationsOnFarm(spFarm, null);
		}

		public static SPWebApplication[] GetWebApplicationsOnFarm(SPFarm spFarm, Func<SPWebApplication, bool> selector) {
			// Flattens the web applications of every web service; a null selector keeps them all.
			return spFarm.Services.OfType<SPWebService>().Select((it) => it.WebApplications).SelectMany((it) => it).Where((it) => (selector == null || selector(it))).ToArray();
		}

		public static void FeautureSiteActivateOrDeactivate(SPSite[] spSites, Guid featureGuid, bool install) {
			Array.ForEach(spSites, delegate(SPSite spSite) {
				SPFeature[] spFeatures = spSite.Features.Cast<SPFeature>().Where((it) => it.DefinitionId == featureGuid).ToArray();
				Array.ForEach(spFeatures, delegate(SPFeature spFeature) {
					// Force-removes each existing activation first, so an install re-adds the
					// feature fresh rather than failing on a duplicate.
					spSite.Features.Remove(spFeature.DefinitionId, true);
				});
				if (install) {
					try {
						spSite.Features.Add(featureGuid);
					} catch (Exception e) {
						// A failed add is logged, and the loop goes on to the remaining sites.
						LogOSWriteError("", e);
					}
				}
			});
		}

		public static void FeautureWebActivateOrDeactivate(SPWeb[] spWebs, Guid featureGuid, bool install) {
			Array.ForEach(spWebs, delegate(SPWeb spWeb) {
				// Set before the feature changes, so that web-level updates are allowed during the
				// request.
				spWeb.AllowUnsafeUpdates = true;
				SPFeature[] spFeatures = spWeb.Features.Cast<SPFeature>().Where((it) => it.DefinitionId == featureGuid).ToArray();
				Array.ForEach(spFeatures, delegate(SPFeature spFeature) {
					spWeb.Features.Remove(spFeature.DefinitionId, true);
				});
				if (install) {
					try {
						spWeb.Features.Add(featureGuid);
					} catch (Exception e) {
						LogOSWriteError("", e);
					}
				}
			});
		}

		public static void WebPartFixStyles(UserControl thisClass, SPWeb spWeb) {
			try {
				Page page = thisClass.Page;
				// Skips theme.css and any non-.css file; a web with no theme produces no links.
				string[] themeCssUrls = string.IsNullOrEmpty(spWeb.Theme) ? new string[0] : spWeb.GetFolder("/_themes/" + spWeb.Theme).Files.Cast<SPFile>().Where((it) => (it.Name != "theme.css" && it.Name.EndsWith(".css"))).Select((it) => it.ServerRelativeUrl).ToArray();
				Array.ForEach(themeCssUrls, delegate(string spFilesCssLayoutServerRelativeUrl) {
					System.Web.UI.HtmlControls.HtmlLink cssLink = new System.Web.UI.HtmlControls.HtmlLink { Href = spFilesCssLayoutServerRelativeUrl };
					cssLink.Attributes.Add("rel", "stylesheet");
					cssLink.Attributes.Add("type", "text/css");
					// Needs a server-side head; if Header is null, the exception is caught and
					// logged below.
					page.Header.Controls.Add(cssLink);
				});
				Microsoft.SharePoint.WebPartPages.WebPart webPart = thisClass.Parent as Microsoft.SharePoint.WebPartPages.WebPart;
				if (webPart != null) {
					// Looks up the element with id "WebPart" plus the qualifier and clears its
					// class, dropping the default web part styling.
					JavaScriptBuilder.SetStartupScript(thisClass, page, "var crlWebPart = (document.getElementById(\"WebPart" + webPart.Qualifier + "\"))" + Environment.NewLine + "if (crlWebPart)" + Environment.NewLine + "{" + Environment.NewLine + "\tcrlWebPart.className = \"\";" + Environment.NewLine + "}");
				}
			} catch (Exception e) {
				LogOSWriteError("", e);
			}
		}
	}
}
