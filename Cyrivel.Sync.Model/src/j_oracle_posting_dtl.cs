/*
 * Holds one tag read under a scan posting, with PostId typed Int64 to match j_oracle_posting, a
 * read count, the EPC string, and Double minimum and maximum RSSI values.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_oracle_posting_dtl
    {
		public j_oracle_posting_dtl()
		{
		}       

		public System.Int64 PostDtlId {get; set;}
		public System.Int64 PostId {get; set;}

		public System.Int32 BlinkCount {get; set;}
		public System.String EPC {get; set;}
		public System.Double MaxRssi {get; set;}
		public System.Double MinRssi {get; set;}
		public System.DateTime CreateDate {get; set;}
		public System.Boolean IsPosted {get; set;}
		public System.Nullable<System.Int32> PostedBy {get; set;}
		public System.Nullable<System.DateTime> PostedDate {get; set;}
		public System.Int32 CreatedBy {get; set;}
    }
}
