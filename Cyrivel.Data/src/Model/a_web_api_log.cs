namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_web_api_log
    {
        /// <summary>
        /// Entity Framework entity for one log event written by the web API's log sink: the
        /// sink's standard columns plus the request properties mapped to their own columns.
        /// </summary>
        public long Id { get; set; }
        public Nullable<System.DateTime> Timestamp { get; set; }
        public string Level { get; set; }
        public string Message { get; set; }
        public string Exception { get; set; }
        public string Properties { get; set; }
        public string RequestType { get; set; }
        public string RequestBy { get; set; }
        public string RequestUser { get; set; }
        public string RefNo1 { get; set; }
        public string RefNo2 { get; set; }
    }
}
