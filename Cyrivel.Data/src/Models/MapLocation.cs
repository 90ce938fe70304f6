/*
 * Map data. MapLocation places a warehouse or an item serial at a longitude and latitude, with a
 * total value and a type string. MapLocationDetail holds per-warehouse figures for trees,
 * production, boxes, sales, ratings, customers and durian grading.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Data.Models
{
    public class MapLocation
    {
        public int WarehouseId { get; set; }
        public string Warehouse { get; set; }
        public double Longitude { get; set; }
        public double Latitude { get; set; }
        public decimal Totalvalue { get; set; }

        public string Type { get; set; }

        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
        public string ItemMasterCode { get; set; }
        /// <summary>
        /// CreatedDate is a string, so this class does no date handling.
        /// </summary>
        public string CreatedDate { get; set; }


    }

    public class MapLocationDetail
    {
        public int WarehouseId { get; set; }

        public int TotalTree { get; set; }
        public int HarvestedTree { get; set; }
        public int MonthlyProduction { get; set; }
        public int BoxSent { get; set; }
        /// <summary>
        /// Sales, expired product, revenue and rating are doubles, while the counts of trees,
        /// boxes, durians and customers are ints.
        /// </summary>
        public double MonthlySales { get; set; }
        public double ExpiredProduct { get; set; }
        public double MonthlyRevenue { get; set; }

        public int NoOfCustomer { get; set; }
        public double AverageRating { get; set; }
        public int BoxesCollected { get; set; }
        public int DurianCollected { get; set; }

        public int DurianToBeGraded { get; set; }
        public int DurianGraded { get; set; }

        public int BoxesCollectedProduction { get; set; }
        public int DurianCollectedProduction { get; set; }
    }
}
