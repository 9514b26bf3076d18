/*
 * Site collection feature receiver: installing and uninstalling only log, while activating and
 * deactivating share one routine. That routine deletes compatibility lists and the matching web
 * parts from the gallery, then recreates the lists at site level and passes the activation flag
 * through. Opened sites and webs are released at the end.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace NorraNo.Features.InstallerSite
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("7f437ae6-28d6-4856-b06b-e96297d2acc7")]
    public class InstallerSiteEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Passed to ListsRecreateAndSetProperties so lists are handled at site collection scope.
        /// </summary>
        private const My.ListsLevel mListsLevel = My.ListsLevel.Site;

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            FeatureInstallUninstall(properties, true);
        }

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            FeatureActivateDeactivate(properties, true);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            FeatureActivateDeactivate(properties, false);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            FeatureInstallUninstall(properties, false);
        }

        /// <summary>
        /// Registers the log source before writing, so the message has a source to go under.
        /// </summary>
        private static void FeatureInstallUninstall(SPFeatureReceiverProperties properties, bool isInstall)
        {
            My.Shared.LogOSRegisterSource();
            My.Shared.LogOSWriteInformation((isInstall ? "Installing" : "Uninstalling") + " site collection feature.");
        }

        private static void FeatureActivateDeactivate(SPFeatureReceiverProperties properties, bool isActivate)
        {
            var spSite = (SPSite)properties.Feature.Parent;
            var spWeb = spSite.RootWeb;
            // Lets the root web be changed during feature events without form digest validation.
            spWeb.AllowUnsafeUpdates = true;
            var spWebApplication = spSite.WebApplication;
            My.Shared.LogOSRegisterSource();
            My.Shared.LogOSWriteInformation((isActivate ? "Activating" : "Deactivating") + " site collection feature.", spWeb);
            // The same cleanup runs whether the feature is activated or deactivated.
            My.Compatibility.DeleteLists(spWeb);
            try
            {
                // Removes web parts whose file name starts with "NorraNo" in any letter case; a
                // failure is logged and does not stop the list steps that follow.
                My.Threading.List.ItemsDelete(My.Shared.GetListItems(My.Shared.GetListByUrl(spWeb, "_catalogs/wp")).Where(it => it.Name.ToLower().StartsWith("NorraNo".ToLower())).ToArray());
            }
            catch (Exception e)
            {
                My.Shared.LogOSWriteError("Delete web part from gallery.", spWeb, e);
            }
            // The activation flag decides what this call does with the lists; the list deletion
            // and gallery cleanup above run before it in both directions.
            My.Shared.ListsRecreateAndSetProperties(spSite, spWeb, mListsLevel, isActivate);
            // Runs last so no site or web is used after being released.
            My.SiteAndWebDispose.Dispose();
        }
    }
}
