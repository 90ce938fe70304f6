/*
 * Describes a paged, sorted and searched table request: DataTableRequest carries counters plus
 * lists of DataTableColumn and DataTableOrder and one DataTableSearch, and each column can also
 * hold its own search.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Web;

namespace Cyrivel.Data.Models
{
    public class DataTableRequest
    {
        public int Draw { get; set; }

        public int Start { get; set; }

        public int Length { get; set; }

        /// <summary>
        /// Columns and Order start as empty lists, so a request without them can still be
        /// enumerated; Search has no default and stays null when not supplied.
        /// </summary>
        public List<DataTableColumn> Columns { get; set; } = new List<DataTableColumn>();

        public DataTableSearch Search { get; set; }

        public List<DataTableOrder> Order { get; set; } = new List<DataTableOrder>();
    }

    public class DataTableSearch
    {

        public string Value { get; set; }
        public bool Regex { get; set; }
    }

    public class DataTableColumn
    {
        public string Data { get; set; }
        public string Name { get; set; }
        public bool Searchable { get; set; }
        public bool Orderable { get; set; }
        public DataTableSearch Search { get; set; }
    }

    public class DataTableOrder
    {
        public int Column { get; set; }
        public string Dir { get; set; }
    }
}
