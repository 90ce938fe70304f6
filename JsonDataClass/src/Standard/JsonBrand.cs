/*
 * Wraps a list of BrandFormat entries; the list is null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonBrand
    {
        public List<BrandFormat> Brands { get; set; }
    }
}
