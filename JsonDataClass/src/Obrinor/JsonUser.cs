/*
 * One user entry with an int UserId, an EPC string and a name.
 */
namespace JsonDataClass.Obrinor
{
    public class JsonUser
    {
        public int UserId { get; set; }
        public string EPC { get; set; }
        public string UserName { get; set; }
    }
}
