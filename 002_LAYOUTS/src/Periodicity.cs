namespace NorraNo
{
    public enum Periodicity
    {
        /// <summary>
        /// One_time is 0, so an unassigned Periodicity reads as One_time.
        /// </summary>
        One_time,
        Hour,
        Week,
        Day,
        Month,
        Year
    }
}
