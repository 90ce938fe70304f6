/*
 * Wraps a list of JsonItemSizeItemSize entries, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonItemSize
    {
        public List<JsonItemSizeItemSize> ItemSize { get; set; }
    }
}
