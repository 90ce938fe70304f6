/*
 * A batch of EPC strings, tagged with a line value and a process value.
 */
using System.Collections.Generic;

namespace JsonDataClass.Development
{
    public class LeatherWare
    {
        public List<string> EPCs { get; set; }
        public string line { get; set; }
        public string process { get; set; }
    }
}
