/*
 * Article hierarchy entry: a hierarchy code plus its brand, category, department, product group
 * and sub-category, all as strings.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixAHJson
    {
        public string ArticleHierarchy { get; set; }
        public string AHBrand { get; set; }
        public string AHCategory { get; set; }
        public string AHDepartment { get; set; }
        public string AHProductGroup { get; set; }
        public string AHSubCategory { get; set; }
    }
}
