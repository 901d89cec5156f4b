/*
 * Holds purchase application data as public fields with no behavior; isService and
 * isHeldResponsible start as false, and the other fields keep their type defaults until a caller
 * sets them.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using EH = LorreZo.Control.ElementExtension;

namespace LorreZo.Control
{
    class PurchaseApplyParam
    {
        public string purchaseApplyNo;
        public int warehouseID;
        public int purchaseApplyID;
        public string expectedTime;
        public List<int> specIDs;
        public string purchaseApplyRemark;
        public List<string> remarkArr;
        public List<decimal> numArr;
        public bool isService = false;

        public bool isHeldResponsible = false;
        public int providerId; //供应商id
    }
}
