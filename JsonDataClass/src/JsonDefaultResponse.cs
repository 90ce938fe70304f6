/*
 * General reply object with many overlapping status fields; the two-argument constructors fill
 * only Success and Message, leaving every other field at its default.
 */
namespace JsonDataClass
{
    public class JsonDefaultResponse
    {
        public object data { get; set; }
        public string ErrorCode { get; set; }
        public bool isSuccess { get; set; }
        public bool ItemMasterSuccess { get; set; }
        public string Message { get; set; }
        public string RefNo { get; set; }
        public int ResponseCode { get; set; }
        public string ResponseMessage { get; set; }
        public JsonDataClass.JsonDefaultResponse.EResponseType ResponseType { get; set; }
        public string statecode { get; set; }
        public string statedesc { get; set; }
        public string statename { get; set; }
        public bool Status { get; set; }
        public bool Success { get; set; }

        public JsonDefaultResponse()
        {
        }

        /// <summary>
        /// A reply carrying only a message; isError true marks it as failed.
        /// </summary>
        public JsonDefaultResponse(bool isError, string message)
        {
            // isSuccess, Status and ItemMasterSuccess stay false here, so only Success reflects
            // the outcome.
            Success = !isError;
            Message = message;
        }

        public JsonDefaultResponse(Garvonia.enumResponse response, string message)
        {
            // Only enumResponse.SUCCESSFUL gives Success true; any other value gives false.
            Success = response == Garvonia.enumResponse.SUCCESSFUL;
            Message = message;
        }

        /// <summary>
        /// Unless assigned, ResponseType holds Success, the member with value zero, because none of
        /// the constructors sets it.
        /// </summary>
        public enum EResponseType
        {
            Success,
            Error,
            Warning
        }
    }
}
