namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_http_response
    {
        /// <summary>
        /// One code returned by an outside web API call for a document, kept per method name
        /// (e.g. grn, grn_detail).
        /// </summary>
        public long HttpResponseId { get; set; }
        public string DocNo { get; set; }
        public string Method { get; set; }
        public string Code { get; set; }
        public Nullable<System.DateTime> CreatedDate { get; set; }
    }
}
