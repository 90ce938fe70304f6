/*
 * Declares adjustment, quarantine and conversion kinds as enums. Most members carry a Description
 * whose text joins a short prefix with a three-letter code, such as "TPO SRF" for
 * SalesReturn_Full, so the same member name can map to different text in different enums.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel;

namespace JsonDataClass.TeldeLix
{
    public enum TPOSalesReturnAdjustmentType
    {
        [Description("TPO SRF")]
        SalesReturn_Full,
        [Description("TPO SRP")]
        SalesReturn_Partial,
        [Description("TPO SRL")]
        SalesReturn_Loose,
    }

    public enum TPOInHouseAdjustmentType
    {
        [Description("TPO IHF")]
        InHouse_Full,
        [Description("TPO IHP")]
        InHouse_Partial,
        [Description("TPO IHL")]
        InHouse_Loose,
    }

    /// <summary>
    /// QuarantineType and ConversionType have no attributes, so their member names are their only
    /// text.
    /// </summary>
    public enum QuarantineType
    {
        QUARANTINE,
        SALES_RETURN
    }

    public enum ConversionType
    {
        QCON,
        ECON
    }

    /// <summary>
    /// Member names repeat those of TPOSalesReturnAdjustmentType, yet the types are distinct; as
    /// text, only the Description prefix tells them apart.
    /// </summary>
    public enum DisposalSalesReturnAdjustmentType
    {
        [Description("DISP SRF")]
        SalesReturn_Full,
        [Description("DISP SRP")]
        SalesReturn_Partial,
        [Description("DISP SRL")]
        SalesReturn_Loose,
    }

    public enum DisposalInHouseAdjustmentType
    {
        [Description("DISP IHF")]
        InHouse_Full,
        [Description("DISP IHP")]
        InHouse_Partial,
        [Description("DISP IHL")]
        InHouse_Loose,
    }

    /// <summary>
    /// Declaration order gives the ADJI members values 0 to 2 and the ADJO members values 3 to 5.
    /// </summary>
    public enum ADJAdjustmentType
    {
        [Description("ADJI IHF")]
        ADJI_InHouse_Full,
        [Description("ADJI IHP")]
        ADJI_InHouse_Partial,
        [Description("ADJI IHL")]
        ADJI_InHouse_Loose,
        [Description("ADJO IHF")]
        ADJO_InHouse_Full,
        [Description("ADJO IHP")]
        ADJO_InHouse_Partial,
        [Description("ADJO IHL")]
        ADJO_InHouse_Loose,
    }
}
