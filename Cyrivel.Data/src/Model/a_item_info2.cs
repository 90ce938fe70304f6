/*
 * Holds a second set of a code and five free-text info lines that a_item_master rows can point to,
 * keyed by a long ItemInfo2Id, with creator, updater and deactivator ids and times.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Model
{
    public class a_item_info2
    {
        public a_item_info2()
        {
            this.a_item_master = new HashSet<a_item_master>();
        }

        public long ItemInfo2Id { get; set; }
        public string Code { get; set; }
        public string InfoLine1 { get; set; }
        public string InfoLine2 { get; set; }
        public string InfoLine3 { get; set; }
        public string InfoLine4 { get; set; }
        public string InfoLine5 { get; set; }
        public int CreatedBy { get; set; }
        /// <summary>
        /// This property is also spelled Createddate with a lowercase d, so code that reads created
        /// dates by name across types must allow for both spellings.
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
