/*
 * Builds lookup tables that map localized display names to numbers, and back, for months (1–12),
 * hours (0–23) and minutes (0–59). The tables are built the first time any property is read.
 * Whether hours use a 12-hour form comes from the current SharePoint web's regional settings when
 * there is a context. Otherwise it comes from the current user's short-time format in the
 * registry, and falls back to 12-hour. Names use the thread's current culture. Calling
 * RefreshTimeDicts again rebuilds every table, for example after the culture changes.
 */
using Microsoft.SharePoint;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace My
{
    public static class TimeDicts
    {
        /// <summary>
        /// Set only at the very end of RefreshTimeDicts, so every getter keeps triggering a rebuild
        /// until one rebuild completes.
        /// </summary>
        static private bool mTimesDictsInitiated = false;
     
        static private Dictionary<string, int> mMonths;
        static public Dictionary<string, int> Months
        {
            get
            {
                if (!mTimesDictsInitiated) RefreshTimeDicts();
                return mMonths;
            }
        }

        static private Dictionary<int, string> mMonthsRev;
        static public Dictionary<int, string> MonthsRev
        {
            get
            {
                if (!mTimesDictsInitiated) RefreshTimeDicts();
                return mMonthsRev;
            }
        }

        
        static private Dictionary<string, int> mHours;
        static public Dictionary<string, int> Hours
        {
            get
            {
                if (!mTimesDictsInitiated) RefreshTimeDicts();
                return mHours;
            }
        }

        static private Dictionary<int, string> mHoursRev;
        static public Dictionary<int, string> HoursRev
        {
            get
            {
                if (!mTimesDictsInitiated) RefreshTimeDicts();
                return mHoursRev;
            }
        }

        
        static private Dictionary<string, int> mMinutes;
        static public Dictionary<string, int> Minutes
        {
            get
            {
                if (!mTimesDictsInitiated) RefreshTimeDicts();
                return mMinutes;
            }
        }

        static private Dictionary<int, string> mMinutesRev;
        static public Dictionary<int, string> MinutesRev
        {
            get
            {
                if (!mTimesDictsInitiated) RefreshTimeDicts();
                return mMinutesRev;
            }
        }

        static private bool mHour12;

        static public void RefreshTimeDicts()
        {
            if (SPContext.Current != null)
            {
                // Time24 being false means the web shows a 12-hour clock.
                mHour12 = SPContext.Current.Web.RegionalSettings.Time24 == false;
            }
            else
            {
                try
                {
                    // Opens HKEY_CURRENT_USER of this same machine through the remote-key API.
                    using (var registryBaseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.CurrentUser, System.Environment.MachineName))
                    using (var registryKey = registryBaseKey.OpenSubKey(@"Control Panel\International"))
                    {
                        // A lowercase "h" in the short-time pattern marks a 12-hour clock; a
                        // missing value defaults to "h", which also means 12-hour.
                        mHour12 = registryKey.GetValue("sShortTime", "h").ToString().Contains("h");
                    }
                }
                catch
                {
                    // Any failure here, including a missing subkey, leaves the 12-hour form.
                    mHour12 = true;
                }
            }


            // Formats the first day of each month in the current year with "MMMM"; in English,
            // index 0 becomes month 1 and the key "January". Duplicate names would make
            // ToDictionary throw.
            mMonths = new object[12]
                .Select((it2, ind2) => ind2)
                .Select(ind => new { month = ind + 1 })
                .Select(e => new { e.month, str = new DateTime(DateTime.Now.Year, e.month, 1, 0, 0, 0).ToString("MMMM") })
                .ToDictionary(p => p.str, el => el.month);
            // The reverse table swaps keys and values, so lookups work from number to name.
            mMonthsRev = mMonths.ToDictionary(p => p.Value, el => el.Key);

            // In 12-hour form hour 13 becomes "01 PM"; otherwise it becomes "13".
            mHours = new object[24]
                .Select((it2, ind2) => ind2)
                .Select(ind => new
                {
                    hour = ind,
                    // Without distinct AM/PM designators the 12-hour names would repeat.
                    str = new DateTime(DateTime.Now.Year, 1, 1, ind, 0, 0).ToString(mHour12 && System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AMDesignator != System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.PMDesignator ? "hh tt" : "HH")
                })
                .ToDictionary(p => p.str, el => el.hour);
            mHoursRev = mHours.ToDictionary(p => p.Value, el => el.Key);

            // Minutes are zero-padded, so 5 becomes the key "05".
            mMinutes = new object[60]
                .Select((it2, ind2) => ind2)
                .Select(ind => new { min = ind, str = new DateTime(DateTime.Now.Year, 1, 1, 0, ind, 0).ToString("mm") })
                .ToDictionary(p => p.str, el => el.min);
            mMinutesRev = mMinutes.ToDictionary(p => p.Value, el => el.Key);

            mTimesDictsInitiated = true;
        }

        public static string GetTimeString(int hour, int minute)
        {
            var year = DateTime.Now.Year;
            // Uses the culture's short time pattern; hour must be 0–23 and minute 0–59, or the
            // DateTime constructor throws ArgumentOutOfRangeException.
            return (new DateTime(year, 1, 1, hour, minute, 0)).ToString("t");
        }

        public static string GetDateString(DateTime dateTime)
        {
            // Uses the current culture's short date pattern.
            return dateTime.ToString("d");
        }
    }
}
