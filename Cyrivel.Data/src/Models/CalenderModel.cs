/*
 * Holds a calendar view: CalenderListing holds entry rows, From, To, Year and Month give the
 * period, and Reason and Remark are the input for a new entry. No validation attributes are
 * present, so nothing here checks that From precedes To.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class CalenderModel
    {
        public CalenderModel()
        {
            this.CalenderListing = new List<calender>();

        }

        public List<calender> CalenderListing { get; set; }
        public System.DateTime From { get; set; }
        public System.DateTime To { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public string Reason { get; set; }
        public string Remark { get; set; }
    }

    public class calender
    {
        public int CalenderId { get; set; }
        public int CompanyId { get; set; }

        /// <summary>
        /// Date is a string, so any formatting is done before a row is filled.
        /// </summary>
        public string Date { get; set; }
        public string Reason { get; set; }

        public string Remark { get; set; }
    }
}
