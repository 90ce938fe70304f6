/*
 * Holds a Success flag, a Message string and a list of a_printing_template records in
 * PrintTemplates. The constructor creates that list empty, so it is not null initially.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingPrintingTemplate
    {
        public JsonIncomingPrintingTemplate()
        {
            PrintTemplates = new List<a_printing_template>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_printing_template> PrintTemplates { get; set; }
    }
}
