namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_asap_location
    {
        /// <summary>
        /// A picking location range of a location structure: each level (aisle, bay, level,
        /// pallet, carton) has a prefix and a from/to number, with a suffix used for the range end.
        /// </summary>
        public int AsapLocationId { get; set; }
        public int LocationStructureId { get; set; }
        public string AislePre { get; set; }
        public int AisleFrom { get; set; }
        public int AisleTo { get; set; }
        public string AisleSuf { get; set; }
        public string BayPre { get; set; }
        public int BayFrom { get; set; }
        public int BayTo { get; set; }
        public string BaySuf { get; set; }
        public string LevelPre { get; set; }
        public int LevelFrom { get; set; }
        public int LevelTo { get; set; }
        public string LevelSuf { get; set; }
        public string PalletPre { get; set; }
        public int PalletFrom { get; set; }
        public int PalletTo { get; set; }
        public string PalletSuf { get; set; }
        public string CartonPre { get; set; }
        public int CartonFrom { get; set; }
        public int CartonTo { get; set; }
        public string CartonSuf { get; set; }
        /// <summary>
        /// 0 takes the suffix numbers from the To values, otherwise from the From values.
        /// </summary>
        public int SetFrom { get; set; }
    }
}
