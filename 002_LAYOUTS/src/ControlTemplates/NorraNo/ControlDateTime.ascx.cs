/*
 * A date-and-time picker that combines a calendar date control with month, day, hour and minute
 * lists and turns the visible parts into one DateTime. Hidden parts fall back to the calendar or
 * the current time. Initiate fills the lists and sets defaults, and both SelectedDate accessors
 * call it first so the lists exist before any index is used. CheckValues validates only the
 * calendar and reports through the error label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace NorraNo.ControlTemplates.NorraNo
{

    public partial class ControlDateTime : My.UserControlWithCheckRightsAndAdditionalProperties
    {

        /// <summary>
        /// The extra 32nd day entry, which the SelectedDate getter clamps to the month's last day.
        /// </summary>
        const string mLastDayName = "Last";
        /// <summary>
        /// Set before SelectedDate is assigned below, because that setter calls Initiate again and
        /// would otherwise recurse.
        /// </summary>
        bool mInitiated;

        protected void Page_Load(object sender, EventArgs e)
        {
            Initiate();
        }

        void Initiate()
        {
            // Builds the items only while the day list is empty, so repeat calls don't add them
            // twice.
            if (cmbDays.Items.Count == 0)
            {
                // Indexes 0..30 become texts 1..31, so a day's index is its number minus one.
                var itemsDays = new object[31].Select((it2, ind2) => ind2).Select(it => new ListItem() { Text = (it + 1).ToString(), Value = (it + 1).ToString() });
                cmbDays.Items.AddRange(itemsDays.ToArray());
                cmbDays.Items.Add(new ListItem() { Text = mLastDayName, Value = mLastDayName });
                // The accessors treat list positions as values (month = index + 1, hour = index,
                // minute = index), so these key orders must match that.
                cmbMonths.Items.AddRange(My.TimeDicts.Months.Keys.Select(it => new ListItem() { Text = it, Value = it }).ToArray());
                cmbHours.Items.AddRange(My.TimeDicts.Hours.Keys.Select(it => new ListItem() { Text = it, Value = it }).ToArray());
                cmbMinutes.Items.AddRange(My.TimeDicts.Minutes.Keys.Select(it => new ListItem() { Text = it, Value = it }).ToArray());
            }
            if (!mInitiated)
            {
                mInitiated = true;
                // Only the first request defaults to now; postbacks keep the user's picks.
                if (!IsPostBack)
                {
                    SelectedDate = DateTime.Now;
                    AutoPostBack = false;
                }
            }
            // Cleared on every call, including each SelectedDate read, so a CheckValues error
            // lasts only until the next Initiate.
            lblError.Text = "";
        }

        public bool AutoPostBack
        {
            get { return crlDate.AutoPostBack; }
            set { crlDate.AutoPostBack = cmbMonths.AutoPostBack = cmbDays.AutoPostBack = cmbHours.AutoPostBack = cmbMinutes.AutoPostBack = value; }
        }

        public bool DateVisible { get { return tblCellDate.Visible; } set { tblCellDate.Visible = value; } }
        public bool MonthVisible { get { return tblCellMonths.Visible; } set { tblCellMonths.Visible = value; } }
        public bool DaysVisible { get { return tblCellDays.Visible; } set { tblCellDays.Visible = value; } }
        public bool HoursVisible { get { return tblCellHours.Visible; } set { tblCellHours.Visible = value; } }
        public bool MinutesVisible { get { return tblCellMinutes.Visible; } set { tblCellMinutes.Visible = value; } }

        public DateTime SelectedDate
        {
            get
            {
                Initiate();
                int curYear = crlDate.Visible ? crlDate.SelectedDate.Year : DateTime.Now.Year;
                int curMonth = cmbMonths.Visible ? cmbMonths.SelectedIndex + 1 : crlDate.Visible ? crlDate.SelectedDate.Month : DateTime.Now.Month;
                var curDaysInMonth = System.Globalization.CultureInfo.CurrentCulture.Calendar.GetDaysInMonth(curYear, curMonth);
                // Example: February 2023 has 28 days, and "Last" at index 31 gives 32, which
                // exceeds 28, so the day becomes 28; a picked 30 also becomes 28. The calendar's
                // day wins when it is visible.
                int curDay = crlDate.Visible ? crlDate.SelectedDate.Day : cmbDays.Visible ? curDaysInMonth < (cmbDays.SelectedIndex + 1) ? curDaysInMonth : (cmbDays.SelectedIndex + 1) : DateTime.Now.Day;
                return new DateTime(
                    curYear,
                    curMonth,
                    curDay,
                    cmbHours.Visible ? cmbHours.SelectedIndex : DateTime.Now.Hour,
                    cmbMinutes.Visible ? cmbMinutes.SelectedIndex : DateTime.Now.Minute,
                    0
                );
            }
            set
            {
                Initiate();
                // On postback the setter does nothing, leaving posted selections in place.
                if (!IsPostBack)
                {
                    crlDate.SelectedDate = value;
                    cmbMonths.SelectedIndex = value.Month - 1;
                    // Never selects "Last"; IsLastDaySelected does that.
                    cmbDays.SelectedIndex = value.Day - 1;
                    cmbHours.SelectedIndex = value.Hour;
                    cmbMinutes.SelectedIndex = value.Minute;
                }
            }
        }

        public bool IsLastDaySelected
        {
            get
            {
                if (!cmbDays.Visible) return false;
                return cmbDays.SelectedItem.Value == mLastDayName;
            }
            set
            {
                // Only true has an effect; false leaves the selection as it is.
                if (value) cmbDays.SelectedIndex = cmbDays.Items.Count - 1;
            }
        }

        /// <summary>
        /// Forwards sender and args to subscribers and does nothing when there are none.
        /// </summary>
        public event EventHandler DateTimeChanged; protected void OnDateTimeChanged(object sender, EventArgs e) { if (DateTimeChanged != null) DateTimeChanged(sender, e); }

        public bool CheckValues()
        {
            if (DateVisible == true)
            {
                crlDate.Validate();
                lblError.Text = crlDate.ErrorMessage;
                // Cleared after copying so the next check starts with an empty message.
                crlDate.ErrorMessage = "";
                return string.IsNullOrEmpty(lblError.Text);
            }
            else return true;
        }

    }

}
