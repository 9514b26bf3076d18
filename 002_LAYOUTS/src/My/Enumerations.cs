/*
 * Declares the value sets the rest of the program uses to label installer actions, list dialogs
 * and item selections, scheduled tasks with their logging and periodicity, and workflow kinds;
 * every enum here uses default numbering from zero.
 */
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Xml.XPath;
using Microsoft.SharePoint.Administration;
using System.Web;
using System.Security.Principal;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Security.Cryptography;
using Microsoft.SharePoint.Utilities;


namespace My
{
    /// <summary>
    /// Undefined is listed first, so it has the value 0 and is what an unassigned field of this
    /// type holds.
    /// </summary>
    public enum InstallerActionKeyValue
    {
        Undefined,
        Install,
        Upgrade,
        Change,
        Repair,
        Remove
    }

    public enum ListDialogType
    {
        New,
        Edit,
        Disp,
        Error
    }

    /// <summary>
    /// As with the installer actions, Undefined comes first and is the zero default.
    /// </summary>
    public enum ListItemsType
    {
        Undefined,
        AllItems,
        AllItemsAndFolders,
        One,
        CamlQuery
    }

    public enum ListTaskInstancesStartType
    {
        Scheduled,
        Manual
    }

    public enum ListTaskInstancesStatus
    {
        Execution,
        Stopping
    }

    public enum ListTasksMenuItems
    {
        Run_now,
        Enable,
        Disable,
        Stop_instances,
        Stop_instance
    }

    public enum ListsLevel
    {
        Site,
        Web
    }

    public enum LogEvent
    {
        Started,
        Restarted,
        Error,
        Completed,
        Cancelled
    }

    public enum LogEventObject
    {
        Task,
        Workflow
    }

    /// <summary>
    /// Levels take the values 0, 1 and 2 in the declared order, so inserting or reordering members
    /// changes their numbers.
    /// </summary>
    public enum LogLevel
    {
        Minimal,
        Normal,
        Detailed
    }

    public enum Periodicity
    {
        One_time,
        Minute,
        Hour,
        Day,
        Week,
        Month,
        Year
    }

    public enum TaskSchedulePoreType
    {
        Undefined,
        AfterPreviousAborted,
        Normal,
        Supressed
    }

    public enum WebServiceReference
    {
        RemoteCaller
    }

    public enum WorkflowType
    {
        Site,
        List,
        ContentType
    }
}
