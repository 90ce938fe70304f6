/*
 * Plain token row for a CompanyId and optional UserId, holding an int TokenKey, Start and
 * ValidTill times, and a Vaildity flag. The flag is stored independently of the two times.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_user_token
    {
        public int UserTokenId { get; set; }

        public int CompanyId { get; set; }

        public int? UserId { get; set; }

        public int TokenKey { get; set; }

        public DateTime Start { get; set; }

        public bool Vaildity { get; set; }

        public DateTime ValidTill { get; set; }

        public string Remarks { get; set; }
    }
}
