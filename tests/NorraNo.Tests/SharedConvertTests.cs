/*
 * Exercises the string converters and parsers on the shared helper class by round-tripping values
 * through their stored text and feeding malformed text to check the fallback results. Each test is
 * independent except the culture test, which rebuilds the static time dictionaries and must leave
 * them rebuilt for the thread's original culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace NorraNo.Tests
{
    // The converters that the task list's columns and the properties list are written and read through.
    public class SharedConvertTests
    {
        [Fact]
        public void SelectedItemsRoundTripAndMalformedValueIsUndefined()
        {
            // The CAML value contains a semicolon, so this checks that a semicolon inside the
            // query does not split the stored string when it is read back.
            var stored = My.Shared.ConvertFromSelectedItems(My.ListItemsType.CamlQuery, 7, "<Where><Eq><FieldRef Name=\"Title\" /><Value Type=\"Text\">a;b</Value></Eq></Where>");
            My.Shared.ConvertToSelectedItems(stored, out var type, out var id, out var caml);
            Assert.Equal(My.ListItemsType.CamlQuery, type);
            Assert.Equal(7, id);
            Assert.Contains("a;b", caml);

            // A null id and null query are written and read back, but the query comes back as an
            // empty string while the id stays null.
            My.Shared.ConvertToSelectedItems(My.Shared.ConvertFromSelectedItems(My.ListItemsType.AllItems, null, null), out type, out id, out caml);
            Assert.Equal(My.ListItemsType.AllItems, type);
            Assert.Null(id);
            Assert.Equal("", caml);

            // A bare type name without the rest of the stored layout is not accepted: the type
            // falls to Undefined and the query is null rather than empty.
            My.Shared.ConvertToSelectedItems("AllItems", out type, out id, out caml);
            Assert.Equal(My.ListItemsType.Undefined, type);
            Assert.Null(caml);
        }

        [Fact]
        public void ScheduleStringsRoundTripAndRejectMalformed()
        {
            var date = new DateTime(2026, 1, 31, 10, 15, 0);
            // Two schedule strings are joined into one stored value and split back, so the count
            // of 2 shows that the join separator survives the round trip.
            var times = My.Shared.ConvertFromScheduleDateTimes(My.Shared.ConvertToScheduleDateTimes(new[] {
                My.Shared.ConvertToDateScheduleString(date, true), My.Shared.ConvertToDateScheduleString(date.AddHours(1), false) }));
            Assert.Equal(2, times.Length);
            My.Shared.ConvertFromDateScheduleString(times[0], out var dateTime, out var isLastDay);
            Assert.Equal(date, dateTime);
            Assert.True(isLastDay);

            // A date part that cannot be parsed makes both outputs null, even though the flag part
            // would parse on its own.
            My.Shared.ConvertFromDateScheduleString("x<;;>True", out dateTime, out isLastDay);
            Assert.Null(dateTime);
            Assert.Null(isLastDay);
            // Text with no separator at all also yields a null date.
            My.Shared.ConvertFromDateScheduleString("123", out dateTime, out isLastDay);
            Assert.Null(dateTime);

            // Null entries keep their position through the last-run round trip rather than being
            // dropped.
            var lastRuns = My.Shared.ConvertFromDateTimesLastRun(My.Shared.ConvertToDateTimesLastRun(new DateTime?[] { date, null }));
            Assert.Equal(new DateTime?[] { date, null }, lastRuns);
        }

        [Fact]
        public void WorkflowParamValuesRoundTripAndSkipMalformedPairs()
        {
            var values = new Dictionary<string, My.ValuesGroup<string, string>>
            {
                { "comment", new My.ValuesGroup<string, string> { mVal1 = "", mVal2 = "hello" } },
                { "due", new My.ValuesGroup<string, string> { mVal1 = "today", mVal2 = "[today]" } },
            };
            // Key order survives the round trip, and an empty first value is kept rather than
            // dropping its entry.
            var back = My.Shared.ConvertStringToWorkflowParamValues(My.Shared.ConvertWorkflowParamValuesToString(values));
            Assert.Equal(new[] { "comment", "due" }, back.Keys.ToArray());
            Assert.Equal("hello", back["comment"].mVal2);
            Assert.Equal("today", back["due"].mVal1);
            Assert.Equal("[today]", back["due"].mVal2);

            // Text with no usable pair gives an empty dictionary instead of throwing.
            Assert.Empty(My.Shared.ConvertStringToWorkflowParamValues("no pair here<;>"));

            var guid = Guid.NewGuid();
            // Malformed entries are skipped, so only the valid guid comes back.
            Assert.Equal(new[] { guid }, My.Shared.ConvertStringValueToGuids(My.Shared.ConvertGuidsToStringValue(new[] { guid }) + "<;>not a guid"));
        }

        [Fact]
        public void TryParseBranches()
        {
            // Enum names match regardless of case, while an unknown name gives null.
            Assert.Equal(My.LogLevel.Normal, My.Shared.TryParse<My.LogLevel>("nORMAL"));
            Assert.Null(My.Shared.TryParse<My.LogLevel>("Verbose"));
            // A hex prefix is accepted for integers, so 0xFF reads as 255, and trailing letters
            // give null.
            Assert.Equal(255, My.Shared.TryParse<int>("0xFF"));
            Assert.Null(My.Shared.TryParse<int>("12a"));
            // Booleans accept 1 as true and the word False, but other words give null.
            Assert.True(My.Shared.TryParse<bool>("1"));
            Assert.False(My.Shared.TryParse<bool>("False"));
            Assert.Null(My.Shared.TryParse<bool>("yes"));
            // A comma is read as the decimal separator here, giving 1.5.
            Assert.Equal(1.5, My.Shared.TryParse<double>("1,5"));
            // A DateTime is read from a raw tick count.
            Assert.Equal(new DateTime(633000000000000000), My.Shared.TryParse<DateTime>("633000000000000000"));
            Assert.Null(My.Shared.TryParse<Guid>("{not-a-guid}"));
            // A type with no parsing branch throws NotSupportedException instead of returning
            // null.
            Assert.Throws<NotSupportedException>(() => My.Shared.TryParse<TimeSpan>("1"));
            Assert.Equal(new Version(1, 8), My.Shared.TryParseClass<Version>("1.8"));
        }

        [Fact]
        public void ListsLevelFromLayoutsPageAndListUrl()
        {
            // A layouts page URL maps to Web and a task list form URL to Site; a page URL that
            // matches neither throws.
            Assert.Equal(My.ListsLevel.Web, My.UserControlWithCheckRightsAndAdditionalProperties.GetListsLevel("http://server/sub/_layouts/NorraNo/PageMainWeb.aspx?HPSCustomAction=Run_now"));
            Assert.Equal(My.ListsLevel.Site, My.UserControlWithCheckRightsAndAdditionalProperties.GetListsLevel("http://server/Lists/HarePoint Workflow Scheduler Tasks Site/NewForm.aspx?Source=x"));
            Assert.Throws<InvalidOperationException>(() => My.UserControlWithCheckRightsAndAdditionalProperties.GetListsLevel("http://server/_layouts/NorraNo/PageMain.aspx"));
        }

        [Fact]
        public void HourNamesStayDistinctInACultureWithoutAmPmDesignators()
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            var noDesignators = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
            // Blanking both designators tests that hour names stay unique when the culture gives
            // them nothing to tell morning from afternoon hours apart.
            noDesignators.DateTimeFormat.AMDesignator = noDesignators.DateTimeFormat.PMDesignator = "";
            System.Threading.Thread.CurrentThread.CurrentCulture = noDesignators;
            try
            {
                // The dictionaries are static, so they must be rebuilt after the culture change
                // before counting them.
                My.TimeDicts.RefreshTimeDicts();
                Assert.Equal(24, My.TimeDicts.Hours.Count);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                // Restoring the culture and rebuilding again keeps later tests from seeing hour
                // names built for the blanked culture.
                My.TimeDicts.RefreshTimeDicts();
            }
        }

        [Fact]
        public void WorkflowAssociationPropertiesFromWfconfig()
        {
            var info = My.Shared.GetWorkflowAssociationPropertiesInfo(
                "<WorkflowConfig><Template BaseID=\"{1}\" ContentTypeID=\"0x0108\" />" +
                "<Initiation><Fields><Field Name=\"count\" DisplayName=\"Count\" Type=\"Choice\" Format=\"Dropdown\"><Default>2</Default><CHOICES><CHOICE>1</CHOICE><CHOICE>2</CHOICE></CHOICES></Field></Fields><Parameters>" +
                "<Parameter Name=\"comment\" Type=\"System.String\" DisplayName=\"Comment\" />" +
                "<Parameter Name=\"count\" Type=\"System.Double\" />" +
                "<Parameter Name=\"noType\" />" +
                "</Parameters></Initiation></WorkflowConfig>");
            Assert.Equal("0x0108", info.mContentTypeId);
            // The parameter without a Type is dropped, and each remaining one merges its Parameter
            // entry with the Field of the same Name.
            Assert.Equal(new[] { "comment", "count" }, info.mWorkflowAssociationParameterInfos.Select(it => it.mName).ToArray());
            Assert.Equal("Comment", info.mWorkflowAssociationParameterInfos[0].mDisplayName);
            var count = info.mWorkflowAssociationParameterInfos[1];
            // The value type comes from the Parameter, while the field type, display name, default
            // and choices come from the Field.
            Assert.Equal("System.Double", count.mValueType);
            Assert.Equal("Choice", count.mType);
            Assert.Equal("Count", count.mDisplayName);
            Assert.Equal("2", count.mDefaultValue.mVal2);
            Assert.Equal(new[] { "1", "2" }, count.mChoices.Select(it => it.mVal2).ToArray());

            // Null configuration yields an empty content type id and an empty parameter list
            // rather than null.
            var none = My.Shared.GetWorkflowAssociationPropertiesInfo((string)null);
            Assert.Equal("", none.mContentTypeId);
            Assert.Empty(none.mWorkflowAssociationParameterInfos);
        }
    }
}
