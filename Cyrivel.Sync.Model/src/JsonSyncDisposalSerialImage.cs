using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the disposal serial image rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncDisposalSerialImage
    {
        public JsonSyncDisposalSerialImage()
        {
            DisposalSerialImages = new List<j_disposal_serial_image>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_disposal_serial_image> DisposalSerialImages { get; set; }
    }
}
