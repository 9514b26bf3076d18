using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace NorraNo.Tests
{
    // The example site's pages as a user requests them.
    [Collection("ExampleSite")]
    public class ExampleSiteTests
    {
        private const string mTasks = "/Lists/HarePoint%20Workflow%20Scheduler%20Tasks%20Site";
        private readonly ExampleSite mSite;

        public ExampleSiteTests(ExampleSite site) { mSite = site; }

        [Fact]
        public void ListViewShowsTheItemsAndTheTasksFormHoldsTheWebPart()
        {
            var view = mSite.Get("/Lists/Orders/AllItems.aspx");
            Assert.Equal(200, view.status);
            Assert.Contains("Order 3", view.html);
            var form = mSite.Get(mTasks + "/NewForm.aspx?Source=" + mSite.mUrl + mTasks + "/AllItems.aspx");
            Assert.Equal(200, form.status);
            Assert.Contains("txtTaskName", form.html);
        }

        [Fact]
        public void SettingsSaveStoresValidValuesAndRejectsOutOfRange()
        {
            const string page = "/_layouts/NorraNo/PageMainSite.aspx";
            var html = mSite.Get(page).html;
            mSite.PostBack(page, html, new Dictionary<string, string>
            {
                { ExampleSite.Name(html, "cmbLogLevel"), "Detailed" }, { ExampleSite.Name(html, "txtMaximumDays"), "5" },
                { ExampleSite.Name(html, "txtMaximumLines"), "200" }, { ExampleSite.Name(html, "txtWorkflowsCountInParallel"), "3" },
                { ExampleSite.Name(html, "txtDelayBetweenRunningWorkflows"), "50" }, { "UserControlMain1$btnSave", "Save" },
            });
            html = mSite.Get(page).html;
            Assert.Contains("value=\"5\" name=\"UserControlMain1$txtMaximumDays\"", html);
            Assert.Matches("selected=\"selected\" value=\"Detailed\"", html);
            Assert.Contains("value=\"50\" name=\"UserControlMain1$txtDelayBetweenRunningWorkflows\"", html);

            var rejected = mSite.PostBack(page, html, new Dictionary<string, string> { { ExampleSite.Name(html, "txtMaximumDays"), "0" }, { "UserControlMain1$btnSave", "Save" } }).html;
            Assert.Contains("Enter valid number.", rejected);
            var empty = mSite.PostBack(page, html, new Dictionary<string, string> { { ExampleSite.Name(html, "txtMaximumLines"), "" }, { "UserControlMain1$btnSave", "Save" } }).html;
            Assert.Contains("Enter value.", empty);
            Assert.Contains("value=\"5\" name=\"UserControlMain1$txtMaximumDays\"", mSite.Get(page).html);
        }

        [Fact]
        public void HttpModuleAddsItsHtmlToTheProductsPagesOnly()
        {
            Assert.Contains("<link rel=\"stylesheet\" type=\"text/css\" href=\"/_layouts/NorraNo/NorraNo.css\" />", mSite.Get("/_layouts/NorraNo/PageLogsSite.aspx").html);
            Assert.DoesNotContain("NorraNo.css", mSite.Get("/Lists/Orders/AllItems.aspx").html);
        }
    }
}
