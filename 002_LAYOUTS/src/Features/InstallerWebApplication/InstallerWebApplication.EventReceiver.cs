/*
 * Web application feature receiver that handles this application's timer jobs, web part
 * safe-control entries and HTTP module. Install and uninstall only log. Activate and deactivate
 * both delete old jobs, register or unregister the web part, and install or uninstall the HTTP
 * module. Only activation creates the two timer jobs, and each is created only when missing or
 * stamped with an older version. Each step catches and logs its own errors so one failure does not
 * skip the rest.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace NorraNo.Features.InstallerWebApplication
{
    using My;

    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("3920577a-ef9c-489e-87df-607b7b89e74b")]
    public class InstallerWebApplicationEventReceiver : SPFeatureReceiver
    {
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

        private static void FeatureInstallUninstall(SPFeatureReceiverProperties properties, bool isInstall)
        {
            My.Shared.LogOSRegisterSource();
            My.Shared.LogOSWriteInformation((isInstall ? "Installing" : "Uninstalling") + " web application feature.");
        }

        private static void FeatureActivateDeactivate(SPFeatureReceiverProperties properties, bool isActivate)
        {
            var spWebApplication = (SPWebApplication)properties.Feature.Parent;
            My.Shared.LogOSRegisterSource();
            My.Shared.LogOSWriteInformation((isActivate ? "Activating" : "Deactivating") + " web application feature.", spWebApplication);
            // Jobs are removed through both the compatibility helpers and Shared.DeleteJobs,
            // whatever the direction.
            My.Compatibility.DeleteJobs();
            My.Compatibility.DeleteJobs(spWebApplication);
            try
            {
                // Safe-control registration is skipped when the receiver runs from Visual Studio.
                if (!My.Shared.IsFeatureEventReceiverRunnedFromVisualStudio())
                {
                    My.Shared.SafeControlRegisterInstallOrUninstall(new[]{
                        spWebApplication, }, new[]{
                        typeof(NorraNo.WebParts.NorraNoWebPart.NorraNoWebPart),
                    }, isActivate, 
                        out SPWebApplication[] spWebApplicationsFailed);
                    if (spWebApplicationsFailed.Length > 0)
                    {
                        My.Shared.LogOSWriteError("Can't register/unregister web part on web applications: " + My.Shared.ArrayToString(
                            spWebApplicationsFailed.Select(it => "\"" + My.Shared.GetWebApplicationUrl(it) + "\"").ToArray()
                            , ", ") + ".", spWebApplication, null);
                    }
                }
            }
            catch (Exception e)
            {
                My.Shared.LogOSWriteError("Can't register/unregister web part.", e);
            }
            try
            {
                My.Shared.DeleteJobs(spWebApplication);
            }
            catch (Exception e)
            {
                My.Shared.LogOSWriteError("Can't delete jobs.", spWebApplication, e);
            }

            if (isActivate)
            {
                //create jobs if not exists
                try
                {
                    var checkVersion = new Func<SPJobDefinition, bool>(it =>
                    {
                        if (it == null || !it.Properties.Keys.Cast<object>().Contains("version")) return true;
                        var version = Shared.TryParseClass<Version>(Shared.ToString(it.Properties["version"]));
                        if (version == null) return true;
                        return version < Consts.ApplicationVersion;
                    });
                    // Each entry pairs a job name with a factory and a schedule, so the factory
                    // runs only when checkVersion asks for a new job.
                    foreach (var pair in new[] {
                        new { jobName = Consts.JobScheduler.mJobName, funcCreate = new Func<SPJobDefinition>(() => new SPJobNorraNo(Consts.JobScheduler.mJobName, spWebApplication)), schedule=(SPSchedule)new SPMinuteSchedule(){ 
                            // Runs every minute, starting within the first second of the minute.
                            BeginSecond = 0, EndSecond = 1, Interval = 1
                        } },
                        new { jobName = Consts.JobScheduler.mJobNameLogsClearing, funcCreate = new Func<SPJobDefinition>(() => new SPJobNorraNoLogsClearing(Consts.JobScheduler.mJobNameLogsClearing, spWebApplication)), schedule=(SPSchedule)new SPDailySchedule(){
                            // Runs once a day at some time between 03:00:00 and 03:59:59.
                            BeginHour = 3, EndHour = 3, BeginMinute = 0, EndMinute = 59, BeginSecond = 0, EndSecond = 59
                        } },
                    })
                    {
                        var spJobDefinition = spWebApplication.JobDefinitions.Cast<SPJobDefinition>().Where(it => it.Name == pair.jobName).FirstOrDefault();
                        if (checkVersion(spJobDefinition))
                        {
                            spJobDefinition = pair.funcCreate();
                            // Stamps the job with the current version so later activations leave
                            // it in place.
                            spJobDefinition.Properties["version"] = Consts.ApplicationVersion.ToString();
                            spJobDefinition.Schedule = pair.schedule;
                            spJobDefinition.Update();
                        }
                    }
                }
                catch (Exception e)
                {
                    My.Shared.LogOSWriteError("Failed to create timer jobs.", spWebApplication, e);
                }
            }
            {
                // Runs in both directions; the flag decides whether the module is installed or
                // removed, and a failure is logged with the other failed web applications.
                try
                {
                    My.Shared.HttpModuleInstallOrUninstall(new[] {
                        spWebApplication
                    }, new[] {
                        typeof(NorraNo.HttpModules.NorraNoHttpModule),
                    }, isActivate,
                        out SPWebApplication[] spWebApplicationsFailed);
                    if (spWebApplicationsFailed.Length > 0)
                    {
                        My.Shared.LogOSWriteError("Can't register/unregister http module on web applications: " + My.Shared.ArrayToString(
                            spWebApplicationsFailed.Select(it => "\"" + My.Shared.GetWebApplicationUrl(it) + "\"").ToArray()
                            , ", ") + ".", spWebApplication, null);
                    }
                }
                catch (Exception e)
                {
                    My.Shared.LogOSWriteError("Register http module.", spWebApplication, e);
                }
            }
        }
    }
}
