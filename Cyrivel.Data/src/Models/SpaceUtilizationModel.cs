/*
 * Holds warehouse space figures for a layout view. Per-bin and per-zone rows give serial, pallet
 * and volume amounts against their maximums, plus occupied percentages, a color string and drawing
 * coordinates. Bin and zone rows carry the same figure fields; only the bin rows hold a zone id
 * and code for their parent. BinSerialList holds the serials in a bin with their volumes, and
 * BinHtmlDataList holds bare positions keyed by id. Every figure is stored as given, since nothing
 * in these classes computes or checks them.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class SpaceUtilizationModel
    {
        public SpaceUtilizationModel()
        {
            // All four lists start empty, so a layout with no bins or serials still renders
            // without null checks.
            BinUtilizationList = new List<BinUtilization>();
            ZoneUtilizationList = new List<ZoneUtilization>();
            BinSerialList = new List<BinSerial>();
            BinHtmlDataList = new List<BinHtmlData>();
        }

        public List<BinUtilization> BinUtilizationList { get; set; }
        public List<ZoneUtilization> ZoneUtilizationList { get; set; }
        public List<BinSerial> BinSerialList { get; set; }
        public List<BinHtmlData> BinHtmlDataList { get; set; }

        /// <summary>
        /// The page-level offsets are nullable, so an unset value stays null rather than 0.
        /// </summary>
        public decimal? Topposition { get; set; }
        public decimal? Leftposition { get; set; }
    }

    public class BinUtilization
    {
        public int ZoneId { get; set; }
        public string ZoneCode { get; set; }

        public int BinId { get; set; }
        public string BinCode { get; set; }
        public string BinDescription { get; set; }

        /// <summary>
        /// Qty has no DisplayFormat, while the counts below use N0. Under a culture with comma
        /// grouping, for example, 1234.6 shows as "1,235". ApplyFormatInEditMode applies the same
        /// format in edit fields.
        /// </summary>
        public decimal? Qty { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal? SerialQty { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal? MaxSerialQty { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal? PalletQty { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal? MaxPalletQty { get; set; }

        /// <summary>
        /// These percentages are stored values. Nothing in this class derives them from the
        /// quantities or keeps them between 0 and 100.
        /// </summary>
        public decimal? SerialOccupiedPercentage { get; set; }
        public decimal? PalletOccupiedPercentage { get; set; }

        /// <summary>
        /// N4 keeps four decimals, so a volume of 0.123456 shows as "0.1235".
        /// </summary>
        [DisplayFormat(DataFormatString = "{0:N4}", ApplyFormatInEditMode = true)]
        public decimal? BinVolume { get; set; }

        [DisplayFormat(DataFormatString = "{0:N4}", ApplyFormatInEditMode = true)]
        public decimal? OccupiedVolume { get; set; }
        public decimal? OccupiedVolumePercentage { get; set; }
        public string OccupiedPercentageColor { get; set; }

        /// <summary>
        /// HtmlTop and HtmlLeftPerc place the bin box. IsPositioned is a separate flag, so a row
        /// can have coordinates while the flag is false.
        /// </summary>
        public decimal? HtmlTop { get; set; }
        public decimal? HtmlLeftPerc { get; set; }
        public bool IsPositioned { get; set; }
    }

    public class ZoneUtilization
    {
        public int ZoneId { get; set; }
        public string ZoneCode { get; set; }
        public string ZoneDescription { get; set; }

        public decimal? Qty { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal? SerialQty { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal? MaxSerialQty { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal? PalletQty { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal? MaxPalletQty { get; set; }

        public decimal? SerialOccupiedPercentage { get; set; }
        public decimal? PalletOccupiedPercentage { get; set; }

        [DisplayFormat(DataFormatString = "{0:N4}", ApplyFormatInEditMode = true)]
        public decimal? ZoneVolume { get; set; }

        [DisplayFormat(DataFormatString = "{0:N4}", ApplyFormatInEditMode = true)]
        public decimal? OccupiedVolume { get; set; }
        public decimal? OccupiedVolumePercentage { get; set; }
        public string OccupiedPercentageColor { get; set; }

        public bool IsPositioned { get; set; }
        public decimal? HtmlTop { get; set; }
        public decimal? HtmlLeftPerc { get; set; }
    }

    /// <summary>
    /// Unlike the utilization rows, Top and Left here are non-nullable, so an unset position reads
    /// as 0.
    /// </summary>
    public class BinHtmlData
    {
        public int Id { get; set; }
        public decimal Top { get; set; }
        public decimal Left { get; set; }
    }

    public class ZoneHtmlData
    {
        public int Id { get; set; }
        public decimal Top { get; set; }
        public decimal Left { get; set; }
    }

    /// <summary>
    /// IsPallet is a string, not a bool, so any check against it compares text.
    /// </summary>
    public class BinSerial
    {
        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
        public string SKU { get; set; }
        public string UOM { get; set; }
        public string Description { get; set; }
        public string IsPallet { get; set; }
        public decimal Qty { get; set; }

        [DisplayFormat(DataFormatString = "{0:N4}", ApplyFormatInEditMode = true)]
        public decimal? Volume { get; set; }
    }
}
