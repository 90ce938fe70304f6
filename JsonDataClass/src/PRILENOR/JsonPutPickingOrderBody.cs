/*
 * The same PickingOrder list shape as the post body.
 */
using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonPutPickingOrderBody
    {
        public List<PickingOrder> Orders { get; set; }
    }
}
