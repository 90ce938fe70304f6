/*
 * Wraps a list of location results, and the list stays null until it is assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixContainerLocationJson
    {
        public List<DorvanixContainerLocationResponseDetailJson> ResponseDetail { get; set; }
    }
}
