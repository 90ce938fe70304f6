using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;

namespace Cyrivel.Core.V2.Comparer
{
    /// <summary>
    /// Two item serials are the same serial when they have the same serial number (compared
    /// without regard to case); rows without a serial number are the same only when they are the
    /// same saved row (ItemSerialId).
    /// </summary>
    public class ItemSerialComparer : IEqualityComparer<a_item_serial>
    {
        public bool Equals(a_item_serial x, a_item_serial y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            if (string.IsNullOrEmpty(x.Serial) || string.IsNullOrEmpty(y.Serial))
                return string.IsNullOrEmpty(x.Serial) && string.IsNullOrEmpty(y.Serial) && x.ItemSerialId == y.ItemSerialId;
            return string.Equals(x.Serial, y.Serial, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(a_item_serial obj)
        {
            if (obj == null) return 0;
            return string.IsNullOrEmpty(obj.Serial) ? obj.ItemSerialId.GetHashCode() : StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Serial);
        }
    }
}
