/*
 * Holds a code and up to five free-text info lines that many a_item_master rows can point to, with
 * creator, updater and deactivator ids and times; its key is a long, not an int.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Model
{
    public class a_item_info
    {
        public a_item_info()
        {
            this.a_item_master = new HashSet<a_item_master>();
        }

        public long ItemInfoId { get; set; }
        public string Code { get; set; }
        public string InfoLine1 { get; set; }
        public string InfoLine2 { get; set; }
        public string InfoLine3 { get; set; }
        public string InfoLine4 { get; set; }
        public string InfoLine5 { get; set; }
        public int CreatedBy { get; set; }
        /// <summary>
        /// Createddate is spelled with a lowercase d, unlike CreatedDate on the other types, so any
        /// binding or lookup by property name must use this exact spelling.
        /// </summary>
        public System.DateTime Createddate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        public virtual ICollection<a_item_master> a_item_master { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
