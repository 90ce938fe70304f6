/*
 * Maps a merchandise category to its brand, category, department, product group and subcategory
 * strings.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixMCJson
    {
        public string MerchandiseCategory { get; set; }
        public string MCBrand { get; set; }
        public string MCCategory { get; set; }
        public string MCDepartment { get; set; }
        public string MCProductGroup { get; set; }
        public string MCSubCategory { get; set; }
    }
}
