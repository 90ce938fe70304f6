/*
 * Response envelopes for the API. The base holds a trace id, a status, an identifier, a success
 * flag and a message, and each subclass fixes the status and flag and may add a Data or Errors
 * payload. JsonPropertyOrder makes System.Text.Json write TraceId first, then the base fields,
 * then the payload at position 6.
 */
namespace Cyrivel.Api.Models
{
    using System.Text.Json.Serialization;
    public class ApiResponse
    {
        /// <summary>
        /// The trace id is read from the current Activity when the object is built, and stays null
        /// if no activity is running.
        /// </summary>
        [JsonPropertyOrder(1)]
        public string TraceId { get; set; } = System.Diagnostics.Activity.Current?.Id;
        /// <summary>
        /// Status is only a body value; nothing in these classes sets the HTTP status code.
        /// </summary>
        public ApiResponse(int status, string identifier, bool success, string message)
        {
            Status = status;
            Identifier = identifier;
            Success = success;
            Message = message;
        }

        [JsonPropertyOrder(2)]
        public int Status { get; set; }

        [JsonPropertyOrder(3)]
        public string Identifier { get; set; }

        [JsonPropertyOrder(4)]
        public bool Success { get; set; }

        [JsonPropertyOrder(5)]
        public string Message { get; set; }
    }

    public class OkResponse : ApiResponse
    {
        /// <summary>
        /// Every argument is optional, and refKey ends up in Identifier.
        /// </summary>
        public OkResponse(string refKey = null, string message = null, object data = null) : base(200, refKey, true, message)
        {
            Data = data;
        }

        [JsonPropertyOrder(6)]
        public object Data { get; set; }
    }

    public class CreatedResponse : ApiResponse
    {
        /// <summary>
        /// Unlike OkResponse, both the identifier and the message must be passed, and status 201 is
        /// fixed.
        /// </summary>
        public CreatedResponse(string identifier, string message, object data = null) : base(201, identifier, true, message)
        {
            Data = data;
        }

        [JsonPropertyOrder(6)]
        public object Data { get; set; }
    }

    public class BadRequestResponse : ApiResponse
    {
        public BadRequestResponse(string refKey = null, string message = null, object errors = null) : base(400, refKey, false, message)
        {
            Errors = errors;
        }

        [JsonPropertyOrder(6)]
        public object Errors { get; set; }
    }

    public class NotFoundResponse : ApiResponse
    {
        /// <summary>
        /// Carries no payload property, only the identifier and message with status 404 and success
        /// false.
        /// </summary>
        public NotFoundResponse(string identifier, string message) : base(404, identifier, false, message)
        {
        }
    }

    public class InternalServerErrorResponse : ApiResponse
    {
        public InternalServerErrorResponse(string refKey = null, string message = null, object errors = null) : base(500, refKey, false, message)
        {
            Errors = errors;
        }

        [JsonPropertyOrder(6)]
        public object Errors { get; set; }
    }

}
