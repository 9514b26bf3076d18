/*
 * Restarts the farm's timer service on every server that hosts an instance of it, using the
 * Windows service control manager, and returns a stsadm-style code and message. Run reads the
 * local farm and takes the timer service's name. For each instance it stops the Windows service of
 * that name on the instance's server, waits one second, then starts it again. A failure on one
 * server is printed and recorded, and the loop moves on to the next server; if any server failed,
 * the result is -1.
 */
using System;
using Microsoft.SharePoint.StsAdmin;
using System.Collections.Specialized;
using System.ServiceProcess;
using System.Threading;
using Microsoft.SharePoint.Administration;

namespace PelriRia.SharePoint.Statistics.StsadmExtensions
{
    internal class MLRestartSPTimer : ISPStsadmCommand
    {
        #region ISPStsadmCommand Members

        public string GetHelpMessage(string command)
        {
            return "";
        }

        public int Run(string command, StringDictionary keyValues, out string output)
        {
            output = "Operation completed successfully";
            int returnResult = 0;
            // When no local farm object is available, the command returns -1 before it contacts
            // any server.
            SPFarm farm = SPFarm.Local;
            if (farm == null)
            {
                output = "Can not access to SharePoint object model";
                return -1;
            }
            SPTimerService svc = farm.TimerService;
            bool isAnyFailed = false;
            // The timer service's name is used as the Windows service name on every server.
            string svcName = svc.Name;
            foreach (SPTimerServiceInstance si in svc.Instances)
            {
                try
                {
                    string serverName = si.Server.DisplayName;
                    // The controller is bound to the named service on the instance's server and is
                    // disposed at the end of each iteration.
                    using (ServiceController ctrl = new ServiceController(svcName, serverName))
                    {
                        Console.WriteLine("Restarting Windows SharePoint Services Timer service on server {0}...", serverName);

                        Console.WriteLine("The Windows SharePoint Services Timer service is stopping.");
                        // A service that is stopped, paused or changing state is skipped rather
                        // than treated as a failure, so on its own it leaves the return code at 0.
                        if (ctrl.Status != ServiceControllerStatus.Running)
                        {
                            Console.WriteLine("Can't restart Windows SharePoint Services Timer service. It must be enabled and running.");
                            continue;
                        }
                        if (ctrl.Status != ServiceControllerStatus.Stopped && ctrl.Status != ServiceControllerStatus.StopPending)
                        {
                            ctrl.Stop();
                            // WaitForStatus is called without a timeout, so it waits until the
                            // stop finishes before the start is attempted.
                            ctrl.WaitForStatus(ServiceControllerStatus.Stopped);
                        }
                        Console.WriteLine("The Windows SharePoint Services Timer service was stopped successfully.");

                        Thread.Sleep(1000);
                        Console.WriteLine("The Windows SharePoint Services Timer service is starting.");
                        if (ctrl.Status == ServiceControllerStatus.Stopped || ctrl.Status == ServiceControllerStatus.StopPending)
                        {
                            ctrl.Start();
                            ctrl.WaitForStatus(ServiceControllerStatus.Running);
                        }
                        Console.WriteLine("The Windows SharePoint Services Timer service was started successfully.");
                    }
                }
                catch (Exception exc)
                {
                    isAnyFailed = true;

                    // With a debug key the full exception text is printed, including the stack
                    // trace. Program passes null, so on that path only the message is shown.
                    if (keyValues != null && keyValues.ContainsKey("debug"))
                    {
                        Console.WriteLine(exc.ToString());
                    }
                    else
                    {
                        Console.WriteLine(exc.Message);
                    }
                }
                finally
                {
                    // The blank line separates each server's output, whether that server was
                    // restarted, skipped or failed.
                    Console.WriteLine();
                }
            }

            if (isAnyFailed)
            {
                returnResult = -1;
                output = "Operation completed with errors";
            }

            return returnResult;
        }

        #endregion
    }
}
