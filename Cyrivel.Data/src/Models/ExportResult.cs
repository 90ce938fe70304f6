/*
 * Reports the outcome of an export: a success flag, a message and a count of valid records.
 */
namespace Cyrivel.Data.Models

{
    public class ExportResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int ValidCount { get; set; }
    }
}
