using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Wraps a list of UserFormat entries; the list is null until assigned.
    /// </summary>
    public class JsonUser
    {
        public List<UserFormat> Users { get; set; }
    }
}
