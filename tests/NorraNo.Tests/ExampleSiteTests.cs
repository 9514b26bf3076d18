/*
 * Drives the example site as a browser would: each test gets a page, reads form field names out of
 * its HTML, posts them back and asserts on the HTML that comes back. The ExampleSite the
 * constructor receives is an xUnit fixture shared by the tests, so tasks, settings and log lines
 * saved by one test stay for the next, and each test uses its own task names. The private helpers
 * chain together. NewTask builds a filled New form through three postbacks and SaveTask submits
 * it. Row and MenuAction find a task's row in a view and follow its menu. StaticVariablesGuid
 * carries the editor's state key to the picker and parameters pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace NorraNo.Tests
{
    // The example site's pages as a user requests them.
    [Collection("ExampleSite")]
    public class ExampleSiteTests
    {
        /// <summary>
        /// The space in the list's URL is already written as %20, so the path goes into request
        /// URLs unchanged.
        /// </summary>
        private const string mTasks = "/Lists/HarePoint%20Workflow%20Scheduler%20Tasks%20Site";
        private const string mNew = mTasks + "/NewForm.aspx";
        private readonly ExampleSite mSite;

        public ExampleSiteTests(ExampleSite site) { mSite = site; }

        [Fact]
        public void ListViewShowsTheItemsAndTheTasksFormHoldsTheWebPart()
        {
            var view = mSite.Get("/Lists/Orders/AllItems.aspx");
            Assert.Equal(200, view.status);
            Assert.Contains("Order 3", view.html);
            // Source gets the absolute view URL appended without encoding, as a view link passes
            // it. The form must still render, and it must contain the task-name box that shows the
            // web part is on the page.
            var form = mSite.Get(mTasks + "/NewForm.aspx?Source=" + mSite.mUrl + mTasks + "/AllItems.aspx");
            Assert.Equal(200, form.status);
            Assert.Contains("txtTaskName", form.html);
        }

        [Fact]
        public void SettingsSaveStoresValidValuesAndRejectsOutOfRange()
        {
            const string page = "/_layouts/NorraNo/PageMainSite.aspx";
            var html = mSite.Get(page).html;
            // Field names come from the page's own HTML, not hard-coded strings; only the save
            // button's posted name is written out. All five values are meant to be accepted, for
            // example 5 days, 200 lines and a delay of 50.
            mSite.PostBack(page, html, new Dictionary<string, string>
            {
                { ExampleSite.Name(html, "cmbLogLevel"), "Detailed" }, { ExampleSite.Name(html, "txtMaximumDays"), "5" },
                { ExampleSite.Name(html, "txtMaximumLines"), "200" }, { ExampleSite.Name(html, "txtWorkflowsCountInParallel"), "3" },
                { ExampleSite.Name(html, "txtDelayBetweenRunningWorkflows"), "50" }, { "UserControlMain1$btnSave", "Save" },
            });
            // A fresh GET shows what was stored rather than what was posted: the rendered inputs
            // must carry 5, Detailed and 50.
            html = mSite.Get(page).html;
            Assert.Contains("value=\"5\" name=\"UserControlMain1$txtMaximumDays\"", html);
            Assert.Matches("selected=\"selected\" value=\"Detailed\"", html);
            Assert.Contains("value=\"50\" name=\"UserControlMain1$txtDelayBetweenRunningWorkflows\"", html);

            // Only the days box, set to 0, and the button are posted; the answer must carry the
            // number validator's message.
            var rejected = mSite.PostBack(page, html, new Dictionary<string, string> { { ExampleSite.Name(html, "txtMaximumDays"), "0" }, { "UserControlMain1$btnSave", "Save" } }).html;
            Assert.Contains("Enter valid number.", rejected);
            // An emptied lines box gets the required-value message instead.
            var empty = mSite.PostBack(page, html, new Dictionary<string, string> { { ExampleSite.Name(html, "txtMaximumLines"), "" }, { "UserControlMain1$btnSave", "Save" } }).html;
            Assert.Contains("Enter value.", empty);
            // Neither refused save changed the stored value, so a fresh GET still shows 5 days.
            Assert.Contains("value=\"5\" name=\"UserControlMain1$txtMaximumDays\"", mSite.Get(page).html);
        }

        [Fact]
        public void HttpModuleAddsItsHtmlToTheProductsPagesOnly()
        {
            // The stylesheet link is expected verbatim on one of the product's layout pages and
            // must be absent from an ordinary list view.
            Assert.Contains("<link rel=\"stylesheet\" type=\"text/css\" href=\"/_layouts/NorraNo/NorraNo.css\" />", mSite.Get("/_layouts/NorraNo/PageLogsSite.aspx").html);
            Assert.DoesNotContain("NorraNo.css", mSite.Get("/Lists/Orders/AllItems.aspx").html);
        }
    
        // A control's postback (a list's change, a button's click) as a browser sends it.
        private string PostBack(string path, string html, string id, string value, Dictionary<string, string> fields = null)
        {
            // When the caller passes fields, that same dictionary is filled in and sent, so the
            // caller's entries and the control's entry go out together.
            var name = ExampleSite.Name(html, id);
            var values = fields ?? new Dictionary<string, string>();
            values[name] = value;
            // A submit button carries its own name and value in the post, so nothing more is
            // needed. Any other control is reported as __doPostBack reports it: its name in
            // __EVENTTARGET and an empty __EVENTARGUMENT.
            if (!html.Contains("type=\"submit\" name=\"" + name + "\"")) { values["__EVENTTARGET"] = name; values["__EVENTARGUMENT"] = ""; }
            return mSite.PostBack(path, html, values).html;
        }

        // The task editor's New form with the workflow and a periodicity chosen and one start time added.
        private string NewTask(string workflow)
        {
            // Each step posts the page returned by the step before it, so view state and earlier
            // choices travel on: first the workflow, then the Day periodicity, then one added
            // time.
            var html = mSite.Get(mNew).html;
            html = PostBack(mNew, html, "cmbWorkFlowAssociations", workflow);
            html = PostBack(mNew, html, "cmbPeriodicity", "Day");
            return PostBack(mNew, html, "btnAddTime", "Add");
        }

        /// <summary>
        /// Puts the name into the form and clicks Save. On success the tests read the returned page
        /// as the tasks view; on failure they read it as the form with its message.
        /// </summary>
        private string SaveTask(string html, string name)
        {
            return PostBack(mNew, html, "btnSave", "Save", new Dictionary<string, string> { { ExampleSite.Name(html, "txtTaskName"), name } });
        }

        private static string Row(string view, string task)
        {
            // The task name becomes part of the pattern unescaped, so the names given here contain
            // no regex metacharacters. The lazy .*? stops at the row's own </tr>. The result is an
            // empty string when no row matches.
            return Regex.Match(view, "<tr class=\"ms-itmhover\"><td class=\"ms-vb2\">" + task + "</td>.*?</tr>").Value;
        }

        // Follows an item menu action as the view's menu does: the action's page answers with the URL to go to.
        private string MenuAction(string row, string action)
        {
            // The item menu calls spMenuAction('...'); group 1 is the URL picked out by its
            // HPSCustomAction value, such as Disable or Run_now.
            var url = Regex.Match(row, "spMenuAction\\('([^']*HPSCustomAction=" + action + "[^']*)'\\)").Groups[1].Value;
            return mSite.Get(System.Web.HttpUtility.HtmlDecode(url).Replace("\\u0026", "&")).html;
        }

        private static string StaticVariablesGuid(string html)
        {
            // The picker and parameters pages take this hidden value in their query string, so
            // their saves reach the same editor state. The result is an empty string when the
            // field is absent.
            return Regex.Match(html, "hidStaticVariablesGuid\" value=\"([^\"]*)\"").Groups[1].Value;
        }

        [Fact]
        public void NewTaskIsSavedWithItsColumnsAndAnEmptyNameIsNot()
        {
            var html = NewTask("Review");
            // The empty name and the later valid name are posted on the same New form page; the
            // empty one must be refused.
            var empty = SaveTask(html, "");
            // Replacing ' with &#39; lets the message match whether the page sends the apostrophe
            // raw or encoded.
            Assert.Contains("Task name can&#39;t be empty.", empty.Replace("'", "&#39;"));

            var view = SaveTask(html, "nightly review");
            Assert.Contains("nightly review", view);
            // A second task under a name that is already taken is refused.
            Assert.Contains("Task with that name already exists.", SaveTask(NewTask("Review"), "nightly review"));
            // The ID comes from the DispForm link later in the same row as the name cell. The edit
            // form must show the name, with both dropdowns preselected.
            var edit = mSite.Get(mTasks + "/EditForm.aspx?ID=" + Regex.Match(view, "<td class=\"ms-vb2\">nightly review</td>.*?DispForm.aspx\\?ID=(\\d+)").Groups[1].Value).html;
            Assert.Contains("value=\"nightly review\"", edit);
            Assert.Contains("<option selected=\"selected\" value=\"Review\">", edit);
            Assert.Contains("<option selected=\"selected\" value=\"Day\">", edit);

            // A name with markup characters is shown as text; a field is inserted at the CAML box's start.
            view = SaveTask(NewTask("Review"), "totals < 100");
            // The view shows the name encoded as &lt;, which is how its row is found here. The
            // display page must encode it too and never contain the raw <.
            var display = mSite.Get(mTasks + "/DispForm.aspx?ID=" + Regex.Match(view, "<td class=\"ms-vb2\">totals &lt; 100</td>.*?DispForm.aspx\\?ID=(\\d+)").Groups[1].Value).html;
            Assert.Contains("totals &lt; 100", display);
            Assert.DoesNotContain("totals < 100", display);
            html = PostBack(mNew, NewTask("Review"), "rbnListItemsQuery", "rbnListItemsQuery");
            // The insert is a page-level postback whose argument is made of parts joined by <;>,
            // naming btnFieldInsert and 0. The box is posted holding <Where></Where>, so there is
            // existing text to insert in front of.
            html = mSite.PostBack(mNew, html, new Dictionary<string, string> { { "__EVENTTARGET", "__Page" }, { "__EVENTARGUMENT", "__Page<;>btnFieldInsert<;>0" },
                { ExampleSite.Name(html, "txtListItemsByQuery"), "<Where></Where>" } }).html;
            // The box's rendered content must begin with an encoded FieldRef and reach
            // &lt;Where&gt; with no tag in between, so the field landed before the old text.
            Assert.Matches("txtListItemsByQuery\"[^>]*>\\s*&lt;FieldRef Name=&quot;[^<]*&lt;Where&gt;", html);
        }

        [Fact]
        public void PickerSaveSetsTheEditorsItemAndParametersSaveSetsTheEventData()
        {
            var html = NewTask("Review");
            // Choosing the one-item radio comes first; the editor html kept here is reused after
            // the picker and parameters visits.
            html = PostBack(mNew, html, "rbnListItemsOne", "rbnListItemsOne");
            var picker = "/_layouts/NorraNo/PageListItemsSite.aspx?StaticVariablesGuid=" + StaticVariablesGuid(html);
            var page = mSite.Get(picker).html;
            Assert.Contains("Order 2", page);
            // OK with no row chosen gives the not-selected message.
            Assert.Contains("Item not selected.", PostBack(picker, page, "btnSave", "OK"));
            // Choosing a row is a page postback whose argument names it (radioButtonId=2); the OK
            // that follows saves the choice.
            page = mSite.PostBack(picker, page, new Dictionary<string, string> { { "__EVENTTARGET", "__Page" }, { "__EVENTARGUMENT", "radioButtonId=2" } }).html;
            PostBack(picker, page, "btnSave", "OK");

            var parameters = "/_layouts/NorraNo/PageWorkflowParametersSite.aspx?StaticVariablesGuid=" + StaticVariablesGuid(html);
            page = mSite.Get(parameters).html;
            Assert.Contains("Priority", page);
            // Input names are read from the page and HTML-decoded before posting, because
            // attribute values arrive encoded.
            var comment = Regex.Match(page, "<textarea[^>]*name=\"([^\"]*)\"").Groups[1].Value;
            // The radio button is found by its Today label: group 1 is its group name and group 2
            // the value to post.
            var today = Regex.Match(page, "type=\"radio\" name=\"([^\"]*)\" value=\"([^\"]*)\" /><label[^>]*>Today<");
            var priority = Regex.Match(page, "<select[^>]*name=\"([^\"]*)\"").Groups[1].Value;
            PostBack(parameters, page, "btnSave", "OK", new Dictionary<string, string> { { System.Web.HttpUtility.HtmlDecode(comment), "check the totals & taxes" },
                { System.Web.HttpUtility.HtmlDecode(priority), "High" },
                { System.Web.HttpUtility.HtmlDecode(today.Groups[1].Value), today.Groups[2].Value } });

            // A postback with an empty event target reloads the editor, which then must show Order
            // 2, the item the picker saved.
            html = mSite.PostBack(mNew, html, new Dictionary<string, string> { { "__EVENTTARGET", "" }, { "__EVENTARGUMENT", "" } }).html;
            Assert.Contains("Order 2", html);
            var view = SaveTask(html, "picked task");
            var display = mSite.Get(mTasks + "/DispForm.aspx?ID=" + Regex.Match(view, "<td class=\"ms-vb2\">picked task</td>.*?DispForm.aspx\\?ID=(\\d+)").Groups[1].Value).html;
            Assert.Contains("Order 2", display);
            Assert.Contains("check the totals", display);
            // The display page shows the event data with its markup encoded. The expected text has
            // &gt and &lt without semicolons around each value, the Today choice appears as
            // [today], and the comment's & appears as &amp;.
            Assert.Contains("&gt[today]&lt/due", display);
            Assert.Contains("&gtcheck the totals &amp; taxes&lt/comment", display);
            Assert.Contains("&gtHigh&lt/priority", display);
        }

        [Fact]
        public void DisableActionChangesTheTasksEnabledValueAndContentType()
        {
            // The Archive workflow gives the task its own row; straight after saving, its menu
            // offers Disable.
            var view = SaveTask(NewTask("Archive"), "archive task");
            var row = Row(view, "archive task");
            Assert.Contains(">Disable</a>", row);
            // Following Disable must answer with an address that starts with the tasks view's
            // absolute URL.
            Assert.StartsWith(mSite.mUrl + mTasks + "/AllItems.aspx", MenuAction(row, "Disable"));

            // After reloading, the enabled column reads No and the menu offers Enable in place of
            // Disable.
            row = Row(mSite.Get(mTasks + "/AllItems.aspx").html, "archive task");
            Assert.Contains("<td class=\"ms-vb2\">No</td>", row);
            Assert.Contains(">Enable</a>", row);
            Assert.DoesNotContain(">Disable</a>", row);
        }

        [Fact]
        public void LogsPageListsOnlyTheLinesInTheDateRange()
        {
            var view = SaveTask(NewTask("Review"), "logged task");
            // Run_now starts the task. The logs page is then fetched every 500 ms, up to 60 times
            // (about 30 s), until the task's completed line shows.
            MenuAction(Row(view, "logged task"), "Run_now");
            const string page = "/_layouts/NorraNo/PageLogsSite.aspx";
            var html = mSite.Get(page).html;
            const string completed = "logged task</td><td class=\"ms-vb2\"><a[^>]*>Task completed";
            for (var i = 0; i < 60 && !Regex.IsMatch(html, completed); i++) { Thread.Sleep(500); html = mSite.Get(page).html; }
            Assert.Matches(completed, html);
            // The one postback that the filter's startup script asks for settles the page; empty dates keep the range.
            html = mSite.PostBack(page, html, new Dictionary<string, string> { { "__EVENTTARGET", "__Page" }, { "__EVENTARGUMENT", "" } }).html;
            // After that postback the page no longer asks for another, so the filter has settled.
            Assert.DoesNotContain("__doPostBack(\"__Page\"", html);
            Assert.Matches(completed, html);
            // Both dates emptied and posted from the from-date control: the page must still answer
            // 200 and keep the line.
            var empty = mSite.PostBack(page, html, new Dictionary<string, string> { { "__EVENTTARGET", "UserControlLogs1$dtpFilterDateFrom" },
                { "UserControlLogs1$dtpFilterDateFrom$Date", "" }, { "UserControlLogs1$dtpFilterDateTo$Date", "" } });
            Assert.Equal(200, empty.status);
            Assert.Matches(completed, empty.html);
            // A range from yesterday to yesterday, in the yyyy-MM-dd form posted to the date
            // boxes, leaves out today's run, so the task name must disappear.
            var yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            html = mSite.PostBack(page, html, new Dictionary<string, string> { { "__EVENTTARGET", "UserControlLogs1$dtpFilterDateFrom" },
                { "UserControlLogs1$dtpFilterDateFrom$Date", yesterday }, { "UserControlLogs1$dtpFilterDateTo$Date", yesterday } }).html;
            Assert.DoesNotContain("logged task", html);
        }
    }
}
