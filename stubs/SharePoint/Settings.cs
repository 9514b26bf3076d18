// Stand-in for SharePoint 2007's own configuration: where the farm description and the deployed features are.
// A setting is an environment variable, else an appSettings entry of the host's configuration (web.config).
using System;
using System.Configuration;

namespace Microsoft.SharePoint
{
    internal static class Settings
    {
        internal static string Get(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrEmpty(value)) value = ConfigurationManager.AppSettings[name];
            return string.IsNullOrEmpty(value) ? null : value;
        }

        // A path setting: relative to the current directory in the environment, to the host's base directory (the web root) in appSettings.
        internal static string GetPath(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrEmpty(value)) return System.IO.Path.GetFullPath(value);
            value = ConfigurationManager.AppSettings[name];
            return string.IsNullOrEmpty(value) ? null : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value);
        }
    }
}
