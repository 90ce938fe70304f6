/*
 * Holds the username, password, user group and the entity and warehouse codes used to define a
 * user.
 */
namespace JsonDataClass.Standard
{
    public class UserFormat
    {
        public string EntityCode { get; set; }
        public string Password { get; set; }
        public string UserGroup { get; set; }
        public string Username { get; set; }
        public string WarehouseCode { get; set; }
    }
}
