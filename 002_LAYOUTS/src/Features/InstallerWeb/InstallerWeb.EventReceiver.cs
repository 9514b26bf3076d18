/*
 * Web-scoped feature receiver: installing and uninstalling only write a log entry, and activating
 * or deactivating logs and then recreates the web's lists. Unlike the site collection receiver, it
 * removes no lists or gallery web parts first.
 */
using Microsoft.SharePoint;
using System;
using System.Runtime.InteropServices;

namespace NorraNo.Features.InstallerWeb
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("0156074b-bfea-48a1-9465-4634ef7b9277")]
    public class InstallerWebEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Makes ListsRecreateAndSetProperties work on lists at single web scope.
        /// </summary>
        private const My.ListsLevel mListsLevel = My.ListsLevel.Web;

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
        /// Only logs; no list or web state is touched when the feature is installed or uninstalled.
        /// </summary>
        private static void FeatureInstallUninstall(SPFeatureReceiverProperties properties, bool isInstall)
        {
            My.Shared.LogOSRegisterSource();
            My.Shared.LogOSWriteInformation((isInstall ? "Installing" : "Uninstalling") + " site feature.");
        }

        /// <summary>
        /// The feature's parent is the web itself, and its site collection is passed along with it.
        /// </summary>
        private static void FeatureActivateDeactivate(SPFeatureReceiverProperties properties, bool isActivate)
        {
            var spWeb = (SPWeb)properties.Feature.Parent;
            var spSite = spWeb.Site;
            My.Shared.LogOSRegisterSource();
            My.Shared.LogOSWriteInformation((isActivate ? "Activating" : "Deactivating") + " site feature.", spWeb);
            // The same call handles both directions, with the activation flag deciding which one.
            My.Shared.ListsRecreateAndSetProperties(spSite, spWeb, mListsLevel, isActivate);
        }
    }
}
