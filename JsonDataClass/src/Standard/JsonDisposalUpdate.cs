/*
 * Wraps a list of DisposalUpdateOrderFormat entries, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonDisposalUpdate
    {
        public List<DisposalUpdateOrderFormat> Orders { get; set; }
    }
}
