/*
 * Pairs Success and Message with countryListing, a CountryViewFormat list that starts empty; only
 * its name is lower camel case.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonCountryListing
    {
        public List<CountryViewFormat> countryListing { get; set; } = new List<CountryViewFormat>();
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
