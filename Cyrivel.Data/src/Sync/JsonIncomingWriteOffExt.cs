/*
 * Carries a Success flag, a Message and a list of a_write_off_ext rows; the constructor starts
 * that list empty so it is non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingWriteOffExt
    {
        public JsonIncomingWriteOffExt()
        {
            WriteOffExts = new List<a_write_off_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_write_off_ext> WriteOffExts { get; set; }
    }
}
