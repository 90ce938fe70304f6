/*
 * Envelope pairing a success flag and message with a j_printing_template list, which the
 * constructor starts empty rather than null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncPrintingTemplate
    {
        public JsonSyncPrintingTemplate()
        {
            PrintTemplates = new List<j_printing_template>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_printing_template> PrintTemplates { get; set; }
    }
}
