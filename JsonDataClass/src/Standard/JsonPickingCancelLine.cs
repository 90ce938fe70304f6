/*
 * Wraps a list of CancelLineFormat entries; the list is null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonPickingCancelLine
    {
        public List<CancelLineFormat> CancelLine { get; set; }
    }
}
