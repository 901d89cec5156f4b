/*
 * Carries an object type, a list of order IDs and a receipt/payment type that defaults to 1.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    public class PaymentOrderBatchParams
    {
        //往来单位类型
        public int ObjectType;
        
        //往来帐户(收款或付款)订单ID
        public List<int> OrderIds;

        //往来帐户(收款或付款)类型，默认为客户收款类型
        public int Type = 1;

    }
}
