/*
 * Writes a farm description with one web application, named Test, to a new temporary XML file and
 * makes SPFarm.Local read it, so every Load builds a fresh farm. The path is handed over through a
 * process-wide environment variable, which is why the assembly turns off parallel test runs.
 */
using System;
using System.IO;
using Microsoft.SharePoint.Administration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorraNo.Tests
{
    // A stand-in farm read from a farm description that the test writes (SPFarm.Local reads SHAREPOINT_FARM).
    internal static class Farm
    {
        /// <summary>
        /// Every generated web application gets this feature; FeatureTests removes and re-adds it
        /// by this id.
        /// </summary>
        internal const string mWebApplicationFeature = "4542ab92-e220-4d27-a3bf-be55a291cd06";

        internal static SPFarm Load(string webApplicationContent)
        {
            var path = Path.Combine(Path.GetTempPath(), "farm-" + Guid.NewGuid() + ".xml");
            File.WriteAllText(path, "<Farm><WebApplication Name=\"Test\" Url=\"http://test\"><Feature Id=\"" + mWebApplicationFeature + "\" />"
                                    + webApplicationContent + "</WebApplication></Farm>");
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", path);
            return SPFarm.Local;
        }

        internal static SPWebApplication WebApplication(SPFarm farm)
        {
            // Returns the first web application, or null when the farm has none.
            foreach (var webApplication in farm.WebService.WebApplications) return webApplication;
            return null;
        }
    }
}
