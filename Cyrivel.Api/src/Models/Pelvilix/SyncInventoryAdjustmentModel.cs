/*
 * Holds a header of defaulted public fields and caller-set properties, plus a list of per-item
 * detail rows. Callers set WHLO, WHSL, TRTP and the rest after construction. The fields keep their
 * fixed strings unless overwritten.
 */
using System.Collections.Generic;

namespace Cyrivel.Api.Models.Pelvilix
{
    public class SyncInventoryAdjustmentModel
    {
        public string CONO = "100";
        public string PACN = "1";
        public string E0PA = "PELVILIX";
        public string E0PB = "PELVILIX";
        public string WHLO { get; set; }
        public string WHSL { get; set; }
        public string TRTP { get; set; }
        public string CUNO = "";
        public string E065 = "DO";
        public string BANO = "";
        public string CAMU = "";
        public string PRFL = "*EXE";
        public string RESP { get; set; }
        public string RORN { get; set; }
        public string RPDT { get; set; }
        public string MSGN { get; set; }  
        public List<SyncInventoryAdjustmentDetail> SyncInventoryAdjustmentDetails{ get; set; }
        /// <summary>
        /// There is no parameterless constructor, so the detail list must be passed in. It is
        /// stored as the same reference, not copied, and null is accepted without a check.
        /// </summary>
        public SyncInventoryAdjustmentModel(List<SyncInventoryAdjustmentDetail> syncInventoryAdjustmentDetails)
        {
            SyncInventoryAdjustmentDetails = syncInventoryAdjustmentDetails;
        }
    }
    public class SyncInventoryAdjustmentDetail
    {
        public string ITNO { get; set; }
        public string ALQT { get; set; }
        public string DLQT { get; set; }
    }
}
