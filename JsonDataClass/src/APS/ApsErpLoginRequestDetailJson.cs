/*
 * Credentials for an ERP login: company id, username and password, all held as strings.
 */
namespace JsonDataClass.APS
{
    public class ApsErpLoginRequestDetailJson
    {
        public string CompanyId { get; set; }
        public string Password { get; set; }
        public string Username { get; set; }
    }
}
