/*
 * Identifies a user by numeric id and user name.
 */
namespace JsonDataClass
{
    public class JsonTransactionUserMaster
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
    }
}
