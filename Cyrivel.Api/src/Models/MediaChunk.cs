/*
 * Holds one media chunk as strings: file handle, data and start position.
 */
namespace Cyrivel.Api.Models
{
    public class MediaChunk
    {
        public string FileHandle { get; set; }
        public string Data { get; set; }
        public string StartAt { get; set; }
    }
}
