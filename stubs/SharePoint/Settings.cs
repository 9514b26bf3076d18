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
    }
}
