/*
 * Returns a login outcome: Success, a Message and the user id.
 */
namespace JsonDataClass
{
    public class JsonReprintLoginResponse
    {
        public string Message { get; set; }
        public bool Success { get; set; }
        public int UserId { get; set; }
    }
}
