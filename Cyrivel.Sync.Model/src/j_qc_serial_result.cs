/*
 * Plain data record for one QC result row, linked by QcOrderSerialId, with active and audit fields
 * and only C#'s default constructor.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_qc_serial_result
    {
        public int QCSerialResultId { get; set; }
        public int QcOrderSerialId { get; set; } //jqcos
        /// <summary>
        /// Each Type flag pairs with a nullable id below it, and the two are set separately, so a
        /// flag can be true while its id is null.
        /// </summary>
        public bool TypePest_Disease { get; set; }
        public bool TypeBloomStatus { get; set; }
        public bool TypeCondition { get; set; }

        public int? PestDiseaseId { get; set; }
        public int? BloomStatusId { get; set; }
        public int? ConditionId { get; set; }

        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int? UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public int? DeactivatedBy { get; set; }
        public DateTime? DeactivatedDate { get; set; }
    }
}
