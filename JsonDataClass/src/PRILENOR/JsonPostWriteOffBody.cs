/*
 * Batch of WriteOffOrder entries under Orders, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonPostWriteOffBody
    {
        public List<WriteOffOrder> Orders { get; set; }
    }
}
