/*
 * Carries two string lists, NewEpcList and ScannedEpcList; both stay null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Obrinor
{
    public class JsonObrinorValidEpcListBody
    {
        public List<string> NewEpcList { get; set; }
        public List<string> ScannedEpcList { get; set; }
    }
}
