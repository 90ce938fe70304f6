/*
 * List of outlets, each a nested Outlet with a string id and name.
 */
using System.Collections.Generic;

namespace JsonDataClass.stk.JsonBody
{
    public class OutletData
    {
        public List<Outlet> outlets { get; set; }

        public class Outlet
        {
            public string id { get; set; }
            public string name { get; set; }
        }
    }
}
