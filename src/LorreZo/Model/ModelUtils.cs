using System;
using System.Collections.Generic;
using LorreZo.Service;

namespace LorreZo.Model
{
    public static class ModelUtils
    {
        public static string ZeroAmount;
        public static string ZeroNum;
        public const string DateFormat = "yyyy-MM-dd";

        /// <summary>
        /// Rights are cached for the process; pass useCache false to read again from the database.
        /// </summary>
        private static Dictionary<FIELD_RIGHT, bool> fieldRightCache = new Dictionary<FIELD_RIGHT, bool>();
        private static Dictionary<string, bool> rightCache = new Dictionary<string, bool>();

        public static string ToAmount(this object amount)
        {
            return Session.Transform("amount", amount);
        }

        public static string ToGoodsNum(this object num)
        {
            return Session.Transform("goods_count", num);
        }

        public static string ToGoodsTrimNum(this object num)
        {
            return Session.Transform("goods_trim", num);
        }

        public static bool HasFieldRight(FIELD_RIGHT right, bool useCache = true)
        {
            if (useCache && fieldRightCache.ContainsKey(right))
                return fieldRightCache[right];
            // The result is stored even when the cache is bypassed, so later cached reads see the
            // new value.
            bool granted = (bool)DB.Call("setting.EmployeeRights.hasFieldRight", (int)right);
            fieldRightCache[right] = granted;
            return granted;
        }

        public static bool HasRight(string rightCode, bool useCache = true)
        {
            if (useCache && rightCache.ContainsKey(rightCode))
                return rightCache[rightCode];
            bool granted = (bool)DB.Call("setting.EmployeeRights.hasRight", rightCode);
            rightCache[rightCode] = granted;
            return granted;
        }

        /// <summary>
        /// Timestamps count seconds from a fixed base, which is added back before converting from
        /// the Unix epoch in local time.
        /// </summary>
        public static DateTime FromZalnozaTimestamp(int timestamp)
        {
            timestamp += 1325347200;
            DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Appending seven zeros turns seconds into 100 ns ticks; for example 5 seconds becomes
            // 50000000 ticks.
            long ticks = long.Parse(timestamp.ToString() + "0000000");
            return origin.Add(new TimeSpan(ticks)).ToLocalTime();
        }

        /// <summary>
        /// The warehouse types whose refunds are stocked in by strong serial number without the
        /// usual check: the auto-flow WMS warehouse and the drop-ship (代发) warehouse.
        /// </summary>
        public enum WarehouseType
        {
            WMS = Model.WarehouseType.TYPE_AUTO_FLOW,
            Suning = Model.WarehouseType.TYPE_DAIFA,
        }

        /// <summary>
        /// Bits of an order line's wms_process_mask. Bit 10 (a weighed serial) is the one the refund
        /// stock-in compares serial rows with; the mixed total-weight bit is numbered after it.
        /// </summary>
        public enum WmsProcessMask
        {
            TRADE_ORDER_MIXED_RECORD_TOTAL_WEIGHT = 1 << 11,
        }
    }
}
