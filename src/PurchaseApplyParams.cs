/*
 * Holds a purchase request's line data: parallel spec id, quantity and remark lists, plus
 * warehouse, applicant, request and source-type values.
 */
using CommonUtil;
using System;
using System.Collections.Generic;

namespace LorreZo.Control
{
    internal class PurchaseApplyParams
    {
        public List<int> SpecIds;
        public List<decimal> Numbers;
        public int WarehouseId;
        public int ApplicantId;
        public int ApplyId;
        public List<String> Remarks;

        /// <summary>
        /// Source type; FROM_TYPE_STOCK_DEDETAIL (1) is its only named value.
        /// </summary>
        public int fromType;
        public const int FROM_TYPE_STOCK_DEDETAIL = 1;
    }
}
