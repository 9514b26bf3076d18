/*
 * Reports whether the process's current Windows identity belongs to the built-in Administrators
 * role.
 */
using System.Security.Principal;

namespace PelriRia.SharePoint.Statistics.altarel
{
    class MLUtils
    {
        public static bool IsCurrentUserMachineAdmin()
        {
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
