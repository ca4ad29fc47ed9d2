/*
 * String keys naming the XML elements and record fields that Wrapper reads and writes.
 * ReportMetaData covers report template records. Reviews covers the entries inside a template's
 * review list.
 */
namespace QuickBase.Net
{
    public static class ReportMetaData
    {
        public static string RecordId = "rid";
        public static string Title = "title";
        public static string Description = "description";
        public static string UserName = "username";
        public static string UserEmail = "useremail";
        public static string ReportPreview = "reportpreview";
        public static string DownloadCount = "downloadcount";
        public static string ReportCategory = "reportcategory";
        public static string ReportTemplate = "reporttemplate";
        public static string CalendarType = "calendartype";
        public static string FenriVexVersion = "fenrivexversion";
        public static string ApplicableIndustries = "applicableindustries";
        public static string DateRange = "daterange";
        /// <summary>
        /// The property name differs from its value: this key is the string "date_modified".
        /// </summary>
        public static string Timestamp = "date_modified";
        public static string Reviews = "reviews";
        public static string DisplayRecord = "displayrecord";
    }

    /// <summary>
    /// Description and UserName hold the same strings as the ReportMetaData keys, and AddReview
    /// builds each review entry from keys of both classes.
    /// </summary>
    public static class Reviews
    {
        public static string Description = "description";
        public static string UserName = "username";
        public static string Date = "date";
        public static string Rating = "rating";
    }
}
