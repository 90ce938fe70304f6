/*
 * Holds the header of one scan posting as plain get/set properties: IsPosted starts false,
 * PostedDate and PostedBy start null, and PostedCount is a required Int32 that starts at 0.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_oracle_posting
    {
		public j_oracle_posting()
		{
		}       

		public System.Int64 PostId {get; set;}
		public System.String ScanType {get; set;}
		public System.String LocalTimeZone {get; set;}
		public System.String ScannerId {get; set;}
		public System.String ScanSequence {get; set;}
		public System.String BOL {get; set;}
		public System.Int32 TagNo {get; set;}
		public System.Int32 TotalScanCnt {get; set;}
		public System.String Type {get; set;}
		public System.Int32 UserId {get; set;}
		public System.String IpAddress {get; set;}
		public System.Boolean IsPosted {get; set;}
		public System.Nullable<System.DateTime> PostedDate {get; set;}
		public System.Nullable<System.Int32> PostedBy {get; set;}
		public System.Int32 PostedCount {get; set;}
		/// <summary>
		/// Spelled CreateDate here, unlike the CreatedDate used by most other records in this
		/// namespace.
		/// </summary>
		public System.DateTime CreateDate {get; set;}
		public System.Int32 CreatedBy {get; set;}
    }
}
