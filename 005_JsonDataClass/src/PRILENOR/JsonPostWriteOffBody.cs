using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonPostWriteOffBody
    {
        public List<JsonPostWriteOffOrderBody> Orders { get; set; }
    }
}
