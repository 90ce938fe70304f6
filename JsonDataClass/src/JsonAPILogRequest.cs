/*
 * Log entry for one API call: the API and company codes, the caller's IP address and username, a
 * message, and success and alert flags.
 */
namespace JsonDataClass
{
    public class JsonAPILogRequest
    {
        public string APICode { get; set; }
        public string CompanyCode { get; set; }
        public string IPAddress { get; set; }
        public bool IsAlert { get; set; }
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public string Username { get; set; }
    }
}
