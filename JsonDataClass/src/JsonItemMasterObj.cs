/*
 * Item master code with a big and a small remark string.
 */
namespace JsonDataClass
{
    public class JsonItemMasterObj
    {
        public string BigRemarks { get; set; }
        public string Code { get; set; }
        public string SmallRemarks { get; set; }
    }
}
