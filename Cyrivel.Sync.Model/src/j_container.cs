/*
 * Plain record for a container number with its seal numbers and audit fields; j_container_detail
 * rows link it to delivery order serials through ContainerId, and no uniqueness of ContainerNo is
 * kept here.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Sync.Model
{
    public class j_container
    {
        public j_container()
        {
        }

        public int ContainerId { get; set; }
        public string ContainerNo { get; set; }
        public string SealNo { get; set; }
        public string InternalSealNo { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    }
}
