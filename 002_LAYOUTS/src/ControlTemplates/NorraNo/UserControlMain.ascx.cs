/*
 * A SharePoint settings control that has two jobs. If the request carries an HPSCustomAction
 * parameter, it runs one menu action on the selected task items and answers with nothing but a
 * return URL in the response body. Otherwise it shows scheduling warnings, log and task counts,
 * and a settings form. RefreshSettings fills the form only on the first load, and btnSave_Click
 * validates and stores it, then reloads the page through btnCancel_Click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace NorraNo.ControlTemplates.NorraNo
{
  public partial class UserControlMain : My.UserControlWithCheckRightsAndAdditionalProperties
  {
    protected void Page_Load(object sender, EventArgs e)
    {
      if (DesignMode)
        return;

      var pageParams = My.Shared.GetPageParams(Request);

      if (pageParams.Keys.Contains("HPSCustomAction"))
      {
        // Hides the control so that nothing of its markup renders for this action request.
        Visible = false;

        var listUrl = (string)null;
        var returnUrl = (string)null;

        try
        {
          // Only a page of this server is a return target.
          Uri sourceUri;
          // Resolves Source against the current URL and keeps it only when scheme and server match
          // the current request; any other value becomes an empty string.
          listUrl = Uri.TryCreate(Request.Url, My.Shared.ToString(pageParams["Source"]), out sourceUri)
                    && Uri.Compare(sourceUri, Request.Url, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0
                    ? sourceUri.AbsoluteUri : "";

          var listsLevel = GetListsLevel(listUrl);
          var hpsCustomAction = My.Shared.TryParse<My.ListTasksMenuItems>(pageParams["HPSCustomAction"]);
          
          // ItemsIds is an underscore-separated id list, for example "3_7" gives ids 3 and 7,
          // looked up in the list given by ListId. An id that does not parse becomes -1, and items
          // that are not found are dropped.
          var listItems = My.Shared.ToString(pageParams["ItemsIds"])
            .Split('_')
            .Select(it => new { tmp = My.Shared.GetListItem(My.Shared.GetList(mSPWebCurrent, My.Shared.TryParse<Guid>(pageParams["ListId"]) ?? Guid.Empty), My.Shared.TryParse<int>(it) ?? -1) })
            .Where(a => a.tmp != null)
            .Select(a => a.tmp)
            .ToArray();

          var spListItem = listItems.FirstOrDefault();

          // By default the answer is the validated Source URL; only Stop_instances replaces it.
          returnUrl = listUrl;

          if (listItems.Length > 0)
          {
            if (hpsCustomAction == My.ListTasksMenuItems.Run_now)
            {
              // Only the first selected item's Title is used, even when several ids were sent.
              SPJobNorraNo.RunTask(mSPSiteCurrent.ID, mSPWebCurrent.ID, listsLevel, My.Shared.ToString(spListItem["Title"]), null, null);
            }
            else if (hpsCustomAction == My.ListTasksMenuItems.Enable ||
                     hpsCustomAction == My.ListTasksMenuItems.Disable)
            {
              My.Threading.List.ItemUpdate(ref spListItem, new[] { new My.ValuesGroup<string, object>{ mVal1 = "enabled", mVal2 = hpsCustomAction == My.ListTasksMenuItems.Enable } });
              // Menu items are rebuilt after the enabled flag changes.
              My.Shared.ListTasksItemMenuItemsRecreate(mSPSiteCurrent, mSPWebCurrent, listsLevel, spListItem);
            }
            else if (hpsCustomAction == My.ListTasksMenuItems.Stop_instances)
            {
              // Sends the caller to the task instances list, filtered by the selected task's name,
              // with the value URL-encoded.
              returnUrl = My.Shared.GetWebAbsoluteUrl(mSPWebCurrent) + My.Consts.ListTaskInstances.mPath(listsLevel) + "?FilterField1=" + My.Consts.ListTaskInstances.mColumnTaskName + "&FilterValue1=" + HttpUtility.UrlEncode(My.Shared.ToString(spListItem[My.Consts.ListTaskInstances.mColumnTaskName]));
            }
            else if (hpsCustomAction == My.ListTasksMenuItems.Stop_instance)
            {
              // Unlike the other actions, this one marks every selected item as Stopping.
              Array.ForEach(listItems, item =>
                                  My.Threading.List.ItemUpdate(ref item, new[] { new My.ValuesGroup<string, object> { mVal1 = My.Consts.ListTaskInstances.mColumnStatus, mVal2 = My.Shared.ToString(My.ListTaskInstancesStatus.Stopping) } }));
            }
          }
        }
        catch (Exception ex)
        {
          My.Shared.LogOSWriteError("Menu action.", ex);
          // Resets the answer so that an error after returnUrl changed still returns the list URL.
          returnUrl = listUrl;
        }

        // The whole response body is just the URL text; Response.End stops the rest of the page.
        Response.Clear();
        Response.Write(returnUrl);
        Response.End();

        return;
      }

      if (!IsPostBack)
        My.Shared.FixAspForm(this);

      if (!IsPostBack) hidWebRelativeUrl.Value = My.Shared.GetWebRelativeUrl(mSPWebCurrent);

      // Clears the warning state on every request before the checks below set it again.
      tblMain.Enabled = true;
      tblWarning.Visible = false;
      lblWarning.Text = "";

      var timerStartedApplicationVersion = My.Shared.ListPropertiesGetProperty(mSPWebCurrent, mListsLevel, "timerStartedApplicationVersion");
      var countOfJobsDisabled = My.Shared.GetJobs(mSPWebApplicationCurrent).Where(it => it.IsDisabled).Count();

      // A version mismatch takes priority, so at most one warning shows, and the disabled-jobs
      // message appears only when versions match.
      if (timerStartedApplicationVersion != My.Consts.ApplicationVersion.ToString())
      {
        tblWarning.Visible = true;
        lblWarning.Text = "The scheduling has not been started. You need to restart SharePoint Timer service.";
      }
      else if (countOfJobsDisabled > 0)
      {
        tblWarning.Visible = true;
        lblWarning.Text = "Scheduling disabled. Please turn on HarePoint Workflow Scheduler job definition in Central Administration.";
      }

      // Fills the level list only while it is empty, so loads after the first do not add
      // duplicates.
      if (cmbLogLevel.Items.Count == 0)
        cmbLogLevel.Items.AddRange(Enum.GetValues(typeof(My.LogLevel)).Cast<My.LogLevel>().Select(it => new ListItem() { Text = it.ToString(), Value = it.ToString() }).ToArray());

      // Runs only on the first load, so values the user posted are not overwritten before
      // btnSave_Click reads them.
      if (!IsPostBack)
        RefreshSettings();

      var list = My.Shared.GetList(mSPWebCurrent, My.Consts.ListLogs.mTitle(mListsLevel));

      // Counts log entries whose date part equals the server's local date today.
      lblLogInfoLinesToday.Text = list.Items.Cast<SPListItem>()
        .Where(it => ((DateTime)it[My.Consts.ListLogs.mColumnDateTime]).Date == DateTime.Now.Date)
        .Count().ToString();
    }
    protected void btnViewAllTasks_Click(object sender, EventArgs e)
    {
      My.Shared.RedirectToListTasks(mSPWebCurrent, mListsLevel, Context);
    }

    protected void btnSave_Click(object sender, EventArgs e)
    {
      // Each entry pairs a text box with its parsed value, its error label and its allowed range,
      // inclusive.
      var pairs = new[]
      {
        new { textBox = txtMaximumDays, valueParsed = My.Shared.TryParse<int>(txtMaximumDays.Text), label = lblTxtMaximumDaysError, min = 1, max = 1000, type = typeof(int) },
        new { textBox = txtMaximumLines, valueParsed = My.Shared.TryParse<int>(txtMaximumLines.Text), label = lblTxtMaximumLinesError, min = 1, max = 10000, type = typeof(int) },
        new { textBox = txtWorkflowsCountInParallel, valueParsed = My.Shared.TryParse<int>(txtWorkflowsCountInParallel.Text), label = lblWorkflowsCountInParallelError, min = 1, max = 1000, type = typeof(int) },
        new { textBox = txtDelayBetweenRunningWorkflows, valueParsed = My.Shared.TryParse<int>(txtDelayBetweenRunningWorkflows.Text), label = lblDelayBetweenRunningWorkflowsError, min = 1, max = 100000, type = typeof(int) }
      };

      // Stops at the first bad field. Labels of fields checked earlier are cleared, while later
      // ones keep their old text. For example, "0" in txtMaximumDays parses to 0, which is below
      // min 1, so it shows "Enter valid number."
      foreach (var pair in pairs)
      {
        if (String.IsNullOrEmpty(pair.textBox.Text))
        {
          pair.label.Text = "Enter value.";
          return;
        }

        if (pair.valueParsed == null || pair.valueParsed < pair.min || pair.valueParsed > pair.max)
        {
          pair.label.Text = "Enter valid number.";
          return;
        }
        else
          pair.label.Text = "";
      }

      // The parsed values are not null here, because validation above returned on null.
      My.Shared.SetSettingsLogs(
        mSPWebCurrent,
        mListsLevel,
        My.Shared.TryParse<My.LogLevel>(cmbLogLevel.SelectedItem.Value),
        pairs[0].valueParsed,
        pairs[1].valueParsed);

      // These two are stored as the raw text that has already passed validation.
      My.Shared.ListPropertiesSetProperty(mSPWebCurrent, mListsLevel, "workflowsCountInParallel", txtWorkflowsCountInParallel.Text);
      My.Shared.ListPropertiesSetProperty(mSPWebCurrent, mListsLevel, "delayBetweenRunningWorkflows", txtDelayBetweenRunningWorkflows.Text);

      // Reloads the page so that the form shows the stored values.
      btnCancel_Click(null, null);
    }
    protected void btnCancel_Click(object sender, EventArgs e)
    {
      My.Shared.RefreshPage();
    }
    void RefreshSettings()
    {
      // Tasks info.
      {
        var list = My.Shared.GetTasksList(mSPWebCurrent, mListsLevel);
        // A null action counts every task; any other value counts tasks whose last run status
        // equals it.
        var pairs = new[]
        {
          new { label = lblTasksInfoTotal, workflowAction = (My.LogEvent?)null },
          new { label = lblTasksInfoStarted, workflowAction = (My.LogEvent?)My.LogEvent.Started },
          new { label = lblTasksInfoRestarted, workflowAction = (My.LogEvent?)My.LogEvent.Restarted },
          new { label = lblTasksInfoError, workflowAction = (My.LogEvent?)My.LogEvent.Error },
          new { label = lblTasksInfoCompleted, workflowAction = (My.LogEvent?)My.LogEvent.Completed }
        };

        for (var a = 0; a < pairs.Length; a++)
        {
          // Copies the entry into a local so the lambda captures this iteration's value.
          var pair = pairs[a];
          pair.label.Text = My.Shared.GetListItems(list).Where(it => pair.workflowAction == null || My.Shared.GetRunStatusLast(it) == pair.workflowAction).Count().ToString();
        }
      }

      // Logs settings.
      {
        My.LogLevel logLevel;
        int maximumDays;
        int maximumLines;
        My.Shared.GetSettingsLogs(mSPWebCurrent, mListsLevel, out logLevel, out maximumDays, out maximumLines);
        // Selects the level by its string value; if no item matches, IndexOf returns -1.
        cmbLogLevel.SelectedIndex = cmbLogLevel.Items.Cast<ListItem>().Select(it => it.Value).ToList().IndexOf(My.Shared.ToString(logLevel));
        txtMaximumDays.Text = My.Shared.ToString(maximumDays);
        txtMaximumLines.Text = My.Shared.ToString(maximumLines);
      }

      // Actions settings.
      {
        // Falls back to 100 workflows and a 1000 delay when the property is missing or does not
        // parse.
        txtWorkflowsCountInParallel.Text = My.Shared.ToString(My.Shared.TryParse<int>(My.Shared.ListPropertiesGetProperty(mSPWebCurrent, mListsLevel, "workflowsCountInParallel")) ?? 100);
        txtDelayBetweenRunningWorkflows.Text = My.Shared.ToString(My.Shared.TryParse<int>(My.Shared.ListPropertiesGetProperty(mSPWebCurrent, mListsLevel, "delayBetweenRunningWorkflows")) ?? 1000);
      }
    }
  }
}
