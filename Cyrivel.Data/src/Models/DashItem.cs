/*
 * Defines two enums, dashboard item categories and calendar spans from Day to Year, each
 * implicitly numbered from 0.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Data.Models
{
    public enum DashItemType
    {
        RawMaterialOrder,
        RawMaterialConsume,
        FinishGoodOrder,
        FinishGoodDelivery,
    }

    public enum DateType
    {
        Day,
        Week,
        Month,
        Year,
    }
}
