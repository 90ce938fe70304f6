/*
 * Describes a custom field definition and its per-item formats, together with the choices a view
 * needs to pick a field and its type.
 */
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Cyrivel.Data.Models
{
    public class CustomFieldModel
    {
        public CustomFieldModel()
        {
            Items = new List<ItemFormat>();
            // A new instance always starts with four type codes, 1 to 4, each mapped to its label,
            // and with an empty Items list.
            FieldTypeListing = new Dictionary<int, string> { { 1, "Alphanumeric" }, { 2, "Numeric" }, { 3, "Date" }, { 4,"Boolean" } };
        }
        /// <summary>
        /// SelectList comes from ASP.NET Core MVC rendering and the constructor does not set it, so
        /// it is null until assigned.
        /// </summary>
        public SelectList CustomFieldListing { get; set; }
        public Dictionary<int, string> FieldTypeListing { get; set; }
        public int CustomFieldId { get; set; }
        public string FieldName { get; set; }
        public int FieldType { get; set; }
        public Boolean IsCompulsory { get; set; }
        public Boolean ToDisplay { get; set; }
        public List<ItemFormat> Items { get; set; }
    }

    public class ItemFormat
    {
        public int? CustomFieldDetailId { get; set; }
        public string FieldName { get; set; }
        public int FieldType { get; set; }
        public Boolean IsCompulsory { get; set; }
        public Boolean ToDisplay { get; set; }
    }
}
