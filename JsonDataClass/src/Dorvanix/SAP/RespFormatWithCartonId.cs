/*
 * Has RespFormat's fields plus cartonid and serves as the row type of
 * DorvanixRespSerialWithoutArticleJson.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class RespFormatWithCartonId
    {
        public string sku { get; set; }
        public string epc { get; set; }
        public string updateddate { get; set; }
        public string cartonid { get; set; }
    }
}
