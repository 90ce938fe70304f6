/*
 * One location result with an active flag, location code, message and a nullable success flag that
 * stays null when absent.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixContainerLocationResponseDetailJson
    {
        public bool Active { get; set; }
        public string Location_code { get; set; }
        public string Message { get; set; }
        public bool? Success { get; set; }
    }
}
