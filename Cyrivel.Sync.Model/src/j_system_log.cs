/*
 * Plain log row recording the ClientIP, Controller, Action, Operation and Description of a logged
 * event. CompanyId and TransactedDate are nullable, and TransactedBy is stored as a string rather
 * than an int user id.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_system_log
    {
        public long SystemLogId { get; set; }

        public int? CompanyId { get; set; }

        public string ClientIP { get; set; }

        public string Controller { get; set; }
        public string Action { get; set; }

        public string Operation { get; set; }

        public string Description { get; set; }

        public string TransactedBy { get; set; }

        public DateTime? TransactedDate { get; set; }
    }
}
