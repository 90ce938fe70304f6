/*
 * Wraps a list of CountryFormat entries; the list is null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonCountry
    {
        public List<CountryFormat> Countries { get; set; }
    }
}
