/*
 * Writes diagnostic entries to the Windows event log, registers types in SharePoint web.config
 * through web application modifications, and reads workflow associations and instances. The error
 * overloads each add context and pass it down to LogOSWrite, which builds the entry text and
 * writes it under elevated privileges, swallowing any failure. The registration helpers for
 * workflow authorized types, HTTP modules and safe controls build a list of attributes for each
 * type. They turn each list into an EnsureChildNode parameter and hand it to a core routine, which
 * replaces same-named modifications, saves each web application and applies the changes with
 * retries. The workflow helpers gather a web's list and content-type associations, find instances
 * started from one association, and read an association's configuration XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace My
{
    public static partial class Shared
    {
        /// <summary>
        /// Записать в журнал (вместо журнала) ошибку исключения.
        /// </summary>
        public static void LogOSWriteError(string message, SPWeb spWeb, Exception exception)
        {
            // A null web is recorded as the text "spWeb=null" instead of failing, so this overload
            // can be called where no web is available.
            LogOSWriteError(message, "spWeb=" + (spWeb == null ? "null" : GetWebAbsoluteUrl(spWeb)), exception);
        }

        /// <summary>
        /// Puts the url text on its own line under the message; any failure while logging is
        /// swallowed, so reporting an error never throws back into the caller.
        /// </summary>
        public static void LogOSWriteError(string message, string url, Exception exception)
        {
            try
            {
                LogOSWriteError(message + Environment.NewLine + url, exception);
            }
            catch
            {
            }
        }

        public static void LogOSWriteError(string message, Exception exception)
        {
            try
            {
                // The entry holds the message, then the current stack and the exception's stack
                // from ExceptionGetMessageWithStack, and is written with the Error entry type.
                LogOSWrite(message + Environment.NewLine + ExceptionGetMessageWithStack(exception), EventLogEntryType.Error);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the entry in sections separated by "---" lines: message, the current request's
        /// page URL (or "null" outside a request), SharePoint version year and application version.
        /// Each stage has its own try block, so a failed URL lookup still lets the version lines be
        /// added and the entry be written.
        /// </summary>
        public static void LogOSWrite(string message, EventLogEntryType eventType)
        {

            string pageUrl;
            SPSecurity.CodeToRunElevated codeToRunElevated = null;
            {
                StringBuilder eventText = new StringBuilder();
                try
                {
                    eventText.AppendLine(message);
                    eventText.AppendLine("---");

                    try
                    {
                        // HttpContext.Current is null outside a web request, for example in timer
                        // or console code, so the text "null" is written instead of calling
                        // GetPageUrl.
                        pageUrl = HttpContext.Current == null ? "null" : GetPageUrl(HttpContext.Current.Request);
                        eventText.AppendLine("page url: " + pageUrl);
                    }
                    catch
                    {
                    }

                    eventText.AppendLine("---");
                    eventText.AppendLine("sharepoint version: " + Consts.SharepointVersionYear);
                    eventText.AppendLine("---");
                    eventText.AppendLine("application version: " + Consts.ApplicationVersion);
                }
                catch
                {
                }

                try
                {
                    if (codeToRunElevated == null)
                    {
                        // The delegate captures eventText and eventType, and
                        // RunWithElevatedPrivileges runs it, so the event log is opened under the
                        // elevated identity rather than the caller's.
                        codeToRunElevated = delegate()
                        {
                            try
                            {
                                using (EventLog log = new EventLog())
                                {
                                    // Every entry from these helpers is written under this one
                                    // fixed event source name.
                                    log.Source = "HarePoint Workflow Scheduler";
                                    log.WriteEntry(eventText.ToString(), eventType);
                                }
                            }
                            catch
                            {
                            }
                        };
                    }
                    SPSecurity.RunWithElevatedPrivileges(codeToRunElevated);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns a text block with the stack at the moment of logging, then the exception's
        /// message and stack; a null exception yields only the headers and the current stack. The
        /// final Replace changes each pair of consecutive newlines into one in a single pass, so an
        /// empty section does not leave a blank line.
        /// </summary>
        public static string ExceptionGetMessageWithStack(Exception exception)
        {
            string currentStackTraceText = "";
            try
            {
                // new StackTrace() captures the call chain that led to the logging call, which
                // differs from exception.StackTrace, the place where the exception was thrown.
                currentStackTraceText = new StackTrace().ToString();
            }
            catch
            {
            }
            try
            {
                return ("---" + Environment.NewLine +
                        "Current stack:" + Environment.NewLine +
                        currentStackTraceText + Environment.NewLine +
                        "---" + Environment.NewLine +
                        "Exception with stack:" + Environment.NewLine +
                        (exception == null ? "" : exception.Message + Environment.NewLine + exception.StackTrace))
                        .Replace(Environment.NewLine + Environment.NewLine, Environment.NewLine);
            }
            catch
            {
            }
            // Reached only if building the text throws; callers concatenate the result, and
            // concatenating null in C# adds nothing.
            return null;
        }

        public static void WorkflowActionRegisterInstallOrUninstall(SPWebApplication[] webApplications, Type[] workflowActionTypes, bool install, out SPWebApplication[] webApplicationsNotUpdated)
        {
            WebConfigModificationInstallOrUninstall(webApplications, "configuration/System.Workflow.ComponentModel.WorkflowCompiler/authorizedTypes", workflowActionTypes, "authorizedType",
                it => new ValuesGroup<string, string, bool>[]
                {
                    new ValuesGroup<string, string, bool>{mVal1 = "Assembly", mVal2 = it.Assembly.FullName, mVal3 = true},
                    new ValuesGroup<string, string, bool>{mVal1 = "Namespace", mVal2 = it.Namespace, mVal3 = false},
                    new ValuesGroup<string, string, bool>{mVal1 = "TypeName", mVal2 = "*", mVal3 = false},
                    new ValuesGroup<string, string, bool>{mVal1 = "Authorized", mVal2 = "True", mVal3 = false}
                }, install, out webApplicationsNotUpdated);
        }

        /// <summary>
        /// Установить или отменить установку http-модулей.
        /// </summary>
        public static void HttpModuleInstallOrUninstall(SPWebApplication[] webApplications, Type[] httpModulesTypes, bool install, out SPWebApplication[] webApplicationsNotUpdated)
        {
            // The default module name is the type's Name followed directly by
            // Consts.SharepointVersionYear, with no separator.
            HttpModuleInstallOrUninstall(webApplications, httpModulesTypes, it => it.Name + Consts.SharepointVersionYear, install, out webApplicationsNotUpdated);

        }

        /// <summary>
        /// Only the name attribute is a key, so installing another type under the same module name
        /// replaces the earlier entry. The type attribute joins the type's full name with
        /// Consts.mAssemblyFullName, not with the type's own assembly name.
        /// </summary>
        public static void HttpModuleInstallOrUninstall(SPWebApplication[] webApplications, Type[] httpModulesTypes, Func<Type, string> funcGetHttpModuleNameFromType, bool install, out SPWebApplication[] webApplicationsNotUpdated)
        {
            HttpModuleInstallOrUninstall(webApplications, httpModulesTypes,
                it => new ValuesGroup<string, string, bool>[]
                {
                    new ValuesGroup<string, string, bool>{mVal1 = "name", mVal2 = funcGetHttpModuleNameFromType(it), mVal3 = true},
                    new ValuesGroup<string, string, bool>{mVal1 = "type", mVal2 = it.FullName + ", " + Consts.mAssemblyFullName, mVal3 = false}
                }, install, out webApplicationsNotUpdated);
        }

        public static void HttpModuleInstallOrUninstall(SPWebApplication[] webApplications, Type[] httpModulesTypes, Func<Type, ValuesGroup<string, string, bool>[]> funcGetAttributesNameAndValueAndIsUsedForName, bool install, out SPWebApplication[] webApplicationsNotUpdated)
        {
            string httpModuleInstallStartString = "configuration/system.web/httpModules";
            // Entries are add elements under system.web/httpModules; the attribute builder decides
            // which attributes form the modification name.
            WebConfigModificationInstallOrUninstall(webApplications, httpModuleInstallStartString, httpModulesTypes, "add", funcGetAttributesNameAndValueAndIsUsedForName, install, out webApplicationsNotUpdated);
        }

        /// <summary>
        /// Same shape as the workflow registration, but under SharePoint/SafeControls with
        /// Safe="True"; Assembly is again the only key attribute, so types sharing an assembly
        /// share one modification name.
        /// </summary>
        public static void SafeControlRegisterInstallOrUninstall(SPWebApplication[] webApplications, Type[] safeControlTypes, bool install, out SPWebApplication[] webApplicationsNotUpdated)
        {
            WebConfigModificationInstallOrUninstall(webApplications, "configuration/SharePoint/SafeControls", safeControlTypes, "SafeControl",
                it => new [] 
                { 
                    new ValuesGroup<string, string, bool>{mVal1="Assembly", mVal2=it.Assembly.FullName, mVal3=true},
                    new ValuesGroup<string, string, bool>{mVal1="Namespace", mVal2=it.Namespace, mVal3=false},
                    new ValuesGroup<string, string, bool>{mVal1="TypeName", mVal2="*", mVal3=false},
                    new ValuesGroup<string, string, bool>{mVal1="Safe", mVal2="True", mVal3=false},
                }, install, out webApplicationsNotUpdated);
        }

        private static void WebConfigModificationInstallOrUninstall(SPWebApplication[] webApplications, string path, Type[] types, string tagName, Func<Type, ValuesGroup<string, string, bool>[]> funcGetAttributesNameAndValueAndIsUsedForName, bool install, out SPWebApplication[] webApplicationsNotUpdated)
        {
            WebConfigModificationInstallOrUninstall(webApplications, 
                types
                    .Select(type => new { type
                                         , attributesNameValue = funcGetAttributesNameAndValueAndIsUsedForName(type) })
                    .Select(a => new { typeAttributes = a, attributesUniqueNameValue = a.attributesNameValue
                                       .Where(it => it.mVal3)
                                       .ToArray() })
                    .Select(a => new SPWebConfigModificationParam
                             {
                                 Name = tagName + ArrayToString(a.attributesUniqueNameValue.Select(it => @"[@" + it.mVal1 + @"=""" + it.mVal2 + @"""]").ToArray(), "")
                               , Path = path
                               , Sequence = 0
                               , Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode
                               , Value = @"<" + tagName + @" " + ArrayToString(a.typeAttributes.attributesNameValue.Select(it => it.mVal1 + @"=""" + it.mVal2 + @"""").ToArray(), @" ") + @" />"
                             }).ToArray(), install, out webApplicationsNotUpdated);
        }

        /// <summary>
        /// For each web application, removes every existing modification whose name matches a
        /// parameter and re-adds it when installing, so repeated installs keep one entry and
        /// uninstall removes by name alone. The application is then saved and the modifications
        /// applied; any application where either step still fails after retries is returned in
        /// webApplicationsNotUpdated.
        /// </summary>
        private static void WebConfigModificationInstallOrUninstall(SPWebApplication[] webApplications, SPWebConfigModificationParam[] spWebConfigModificationParams, bool install, out SPWebApplication[] webApplicationsNotUpdated)
        {
            List<SPWebApplication> exceptions = new List<SPWebApplication>();

            try
            {
                // Runs the action up to 10 times and returns the last exception, or null on
                // success. It waits 1 s between tries, or 10 s when the message contains
                // busyExceptionText, compared case-insensitively. A failure that never clears
                // costs nine waits: 9 s normally, 90 s in the busy case.
                Func<Action, string, Exception> funcTryUpdate =
                    (parFunc, busyExceptionText) =>
                    {
                        var attempts = 0;
                        while (true)
                        {
                            try
                            {
                                parFunc();
                                break;
                            }
                            catch (Exception exception)
                            {
                                bool busyOperation = !string.IsNullOrEmpty(busyExceptionText) && (exception.Message.ToLower().Contains(busyExceptionText.ToLower()));
                                attempts++;
                                if (attempts >= 10)
                                {
                                    return exception;
                                }
                                Thread.Sleep(busyOperation ? 1000 * 10 : 1000);
                            }
                        }
                        return null;
                    };

                // Each application is saved and applied on its own, so one failure does not stop
                // the others from being processed.
                foreach (var spWebApplication in webApplications)
                {
                    foreach (var spWebConfigModificationParam in spWebConfigModificationParams)
                    {
                        // удаляем все. чтобы не было дублирования
                        var spWebConfigModificationsForRemove = spWebApplication
                            .WebConfigModifications
                            .Cast<SPWebConfigModification>()
                            .Where(it => it.Name == spWebConfigModificationParam.Name).ToArray();
                        // The matches were copied into an array by ToArray above, so removing them
                        // does not change the collection while it is being enumerated.
                        foreach (var spWebConfigModification in spWebConfigModificationsForRemove)
                            spWebApplication.WebConfigModifications.Remove(spWebConfigModification);

                        // On uninstall the loop only removes, so the Update and apply steps below
                        // then drop the entries from web.config.
                        if (install)
                        {
                            SPWebConfigModification newSPWebConfigModification = new SPWebConfigModification();
                            spWebConfigModificationParam.Fill(newSPWebConfigModification);
                            spWebApplication.WebConfigModifications.Add(newSPWebConfigModification);
                        }
                    }

                    bool webApplicationUpdated = true;

                    // Update saves the changed modification collection; no busy text is given, so
                    // every retry waits 1 s.
                    Exception exception = funcTryUpdate(() => spWebApplication.Update(), null);
                    if (exception != null)
                        LogOSWriteError(@"Can't update web application """ + GetWebApplicationUrl(spWebApplication) + @"""." + Environment.NewLine +
                            (exception.Message.Contains("An update conflict has occurred, and you must re-try this action.") ?
                                "It's known problem. For resolve it - follow the steps, described in the article: http://support.microsoft.com/kb/939308." : ""), exception);
                    // The flag stays true only if both the save and the apply step succeed.
                    webApplicationUpdated = webApplicationUpdated && exception==null;

                    // Central Administration gets its changes applied by the administration
                    // service and other applications by the content service. This step runs even
                    // when Update failed, and waits 10 s between tries while another modification
                    // job is running.
                    exception = funcTryUpdate(() =>
                                                  {
                                                      if (spWebApplication.IsAdministrationWebApplication)
                                                          SPWebService.AdministrationService.ApplyWebConfigModifications();
                                                      else
                                                          SPWebService.ContentService.ApplyWebConfigModifications();
                                                  }, "A web configuration modification operation is already running.");
                    if (exception != null)
                        LogOSWriteError(@"Can't apply web config modifications in " + (spWebApplication.IsAdministrationWebApplication ? "administration service" : "content service" ) +".", exception);
                    webApplicationUpdated = webApplicationUpdated && exception == null;

                    // A failure has already been logged above; the application is collected so the
                    // caller can report it.
                    if (!webApplicationUpdated)
                        exceptions.Add(spWebApplication);
                }
                webApplicationsNotUpdated = exceptions.ToArray();
            }
            catch
            {
                // Any unexpected exception reports every input application as not updated,
                // including ones processed before the failure.
                webApplicationsNotUpdated = webApplications.ToArray();
            }

        }

        public static string GetWebApplicationUrl(SPWebApplication spWebApplication)
        {
            // The Default zone URL is the one shown in log messages about web applications.
            return spWebApplication.GetResponseUri(SPUrlZone.Default).AbsoluteUri;
        }

        public static SPWebApplication GetWebApplicationFromUrl(string url)
        {
            // new Uri throws on a malformed or relative string before Lookup is called.
            return SPWebApplication.Lookup(new Uri(url));
        }

        /// <summary>
        /// Получить все связранные с данным сервером процессы, которые необходимо выполнять.
        /// </summary>
        public static WorkflowAssociationInfo[] GetWorkFlowInfos(SPWeb spWeb)
        {
            // With onlyForRun true, only associations that are enabled and allow manual start are
            // returned.
            return GetWorkFlowInfos(spWeb, true);
        }

        /// <summary>
        /// Returns an empty array for a null web. It collects associations from every list returned
        /// by GetLists, plus those on each content type of lists that have content types enabled;
        /// the site-level array is empty. The content types of a list are read inside a try, so a
        /// list whose content types can't be read is skipped instead of aborting the call. The
        /// result is sorted by association name.
        /// </summary>
        public static WorkflowAssociationInfo[] GetWorkFlowInfos(SPWeb spWeb, bool onlyForRun)
        {
            // получаем ассоциации не относящиеся к любым спискам
            if (spWeb == null)
            {
                return new WorkflowAssociationInfo[0];
            }
            var associationsOfSite = new WorkflowAssociationInfo[0];
            // ассоциации относящиеся к спискам
            var associationsOfLists = GetLists(spWeb)
                .Select(list => new { list, workflowInfos = list.WorkflowAssociations.Cast<SPWorkflowAssociation>().Select(spWorkflowAssociation => new WorkflowAssociationInfo { mWorkflowType = WorkflowType.List, mSPWorkflowAssociation = spWorkflowAssociation, mSPList = list }).ToArray() })
                .SelectMany(it => it.workflowInfos, (it, it2) => it2)
                .ToArray();
            // ассоциации относящиеся к типам содержимого, размещающимся в списках
            var associationsOfContentTypesOfLists = GetLists(spWeb)
                                                      .Where(spList => spList.ContentTypesEnabled)
                                                      .Select(spList => new { spList, tryListContentTypes = new Func<SPContentType[]>(() => { try { return spList.ContentTypes.Cast<SPContentType>().ToArray(); } catch { } return null; }).Invoke() })
                                                      .Where(a => a.tryListContentTypes != null)
                                                      .Select(a => new { a, workflowInfos = from spContentType in a.tryListContentTypes.Cast<SPContentType>()
                                                                                            from spWorkflowAssociation in spContentType.WorkflowAssociations.Cast<SPWorkflowAssociation>() // ассоциации привязанные к данному типу содержимого
                                                                                            select new WorkflowAssociationInfo { mWorkflowType = WorkflowType.ContentType, mSPWorkflowAssociation = spWorkflowAssociation, mSPList = a.spList, mSPContentType = spContentType } })
                                                      .SelectMany(it => it.workflowInfos, (it, it2) => it2)
                                                      .ToArray();
            // финальное объединение всех ассоциаций
            WorkflowAssociationInfo[][] associations = new WorkflowAssociationInfo[][]
                                                           {
                                                               associationsOfSite, 
                                                               associationsOfLists, 
                                                               associationsOfContentTypesOfLists
                                                           };
            return
                associations.SelectMany(it2 => it2, (_, it) => it)
                  .Where(it => onlyForRun
                        ? (it.mSPWorkflowAssociation.AllowManual && it.mSPWorkflowAssociation.Enabled)
                        : true)
                  .OrderBy(it => it.mSPWorkflowAssociation.Name)
                  .ToArray();
        }

        /// <summary>
        /// Site associations yield an empty array. For List and ContentType it takes either every
        /// item of the association's list or only the item with the given id, and keeps instances
        /// whose AssociationId equals the association's Id. A ContentType association is matched by
        /// list and id alone, not by the item's content type.
        /// </summary>
        public static SPWorkflow[] GetWorkflows(SPWeb spWeb, WorkflowAssociationInfo workflowInfo, int? spListItemId)
        {
            SPWorkflow[] spWorkflows = new SPWorkflow[0];
            switch (workflowInfo.mWorkflowType)
            {
                case WorkflowType.Site:
                    spWorkflows = new SPWorkflow[0];
                    break;
                case WorkflowType.List:
                case WorkflowType.ContentType:
                    SPListItem[] spListItems = new SPListItem[0];
                    if (!spListItemId.HasValue)
                    {
                        spListItems = GetListItems(workflowInfo.mSPList);
                    }
                    else
                    {
                        // When an id is given, only that one item's workflows are searched instead
                        // of the whole list.
                        spListItems = new SPListItem[] { GetListItem(workflowInfo.mSPList, spListItemId.Value) };
                    }
                    spWorkflows = spListItems
                        .Select(spListItem => spListItem.Workflows.Cast<SPWorkflow>())
                        .SelectMany(it => it, (_, it) => it)
                        .Where(it => it.AssociationId == workflowInfo.mSPWorkflowAssociation.Id)
                        .ToArray();
                    break;
            }
            return spWorkflows;
        }

        /// <summary>
        /// Returns null for a null association, and also when lookup fails, since errors are logged
        /// and ret is left as it was. The site id and the names are copied into locals before
        /// branching, so the elevated delegate works with plain values instead of the caller's
        /// SharePoint objects.
        /// </summary>
        public static string GetWorkflowConfigXml(SPWeb spWeb, SPWorkflowAssociation spWorkflowAssociation)
        {
            String ret = null;
            if (spWorkflowAssociation == null)
            {
                return ret;
            }
            // backup
            Guid siteGuid = spWeb.Site.ID;
            string spWorkflowAssociationName = spWorkflowAssociation.Name;
            string spWorkflowAssociationBaseTemplateName = spWorkflowAssociation.BaseTemplate == null ? null : spWorkflowAssociation.BaseTemplate.Name;
            // An association that is not globally enabled is read from the same web; a globally
            // enabled one is read from the web that GetWeb returns for the site when given null.
            if (!spWorkflowAssociation.GloballyEnabled)
            {
                // локальная ассоциация. находится в том же sp web
                ret = GetWorkflowConfigXml(spWeb, spWorkflowAssociationName, spWorkflowAssociationBaseTemplateName);
            }
            else
            {
                try
                {
                    // The site and web opened here are disposed by the using blocks. The inner
                    // catch logs lookup errors, and the outer catch logs errors raised by the
                    // elevation call itself, with the same message.
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        try
                        {
                            using (SPSite spSite = GetSite(siteGuid))
                            {
                                using (SPWeb spWebTempByUrl = GetWeb(spSite, null))
                                {
                                    ret = GetWorkflowConfigXml(spWebTempByUrl, spWorkflowAssociationName, spWorkflowAssociationBaseTemplateName);
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            LogOSWriteError("Can't get workflow config." + Environment.NewLine +
                                "spWorkflowAssociationName=" + spWorkflowAssociationName + ".", spWeb, exception);
                        }
                    });
                }
                catch (Exception exception)
                {
                    LogOSWriteError("Can't get workflow config." + Environment.NewLine +
                        "spWorkflowAssociationName=" + spWorkflowAssociationName + ".", spWeb, exception);
                }
            }
            // ret is set inside the delegate, which runs before RunWithElevatedPrivileges returns,
            // so the value is ready here.
            return ret;
        }
    }
}
