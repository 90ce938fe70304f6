/*
 * Batch of DisposalOrder entries in an Orders list, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonPostDisposalBody
    {
        public List<DisposalOrder> Orders { get; set; }
    }
}
