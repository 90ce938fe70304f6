/*
 * Holds a list of a_rfid_settings rows, created empty in the constructor so callers can add to it
 * without a null check.
 */
using System.Collections.Generic;
using System.Data.Entity.Validation;

namespace Cyrivel.Data.Models
{
    public class ConfigurationModel
    {
        public ConfigurationModel()
        {
            SettingList = new List<Cyrivel.Data.Model.a_rfid_settings>();
        }
        

        public List<Cyrivel.Data.Model.a_rfid_settings> SettingList { get; set; }
    }
}
