using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Wraps a list of WriteOffReasonFormat entries, null until assigned.
    /// </summary>
    public class JsonWriteOffReason
    {
        public List<WriteOffReasonFormat> WriteOffReasons { get; set; }
    }
}
