using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonPostDisposalBody
    {
        public List<JsonPostDisposalOrderBody> Orders { get; set; }
    }
}
