/*
 * Holds one container with its number, two seal numbers, an active flag and audit fields, along
 * with the a_container_detail rows that belong to it. Unlike the company-owned records in these
 * files, it carries no CompanyId.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Model
{
    public class a_container
    {
        /// <summary>
        /// Starting a_container_detail as an empty HashSet lets details be added straight after
        /// construction. The number and seal strings get no length or format check here.
        /// </summary>
        public a_container()
        {
            this.a_container_detail = new HashSet<a_container_detail>();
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
    
        public virtual ICollection<a_container_detail> a_container_detail { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
