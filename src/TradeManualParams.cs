/*
 * Carries the inputs for a manual trade: trade id, type code, source number, customer, platform,
 * aftersale number, and whether a resupply copies aftersale data.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Windows.Forms;
using LorreZo.Service;

namespace LorreZo.Control
{
    class TradeManualParams
    {
        public int TradeId;
        public int Type;//1-手工订单 2-售后手工售后单 4-补发订单，单据类型
        public string Tid;//原始单号
        public int CustomerId;
        public string CustomerTelno;
        public int PlatformId;//平台ID
        public string AftersaleNo;// 退换货单号
        public bool supplement;//补发订单添加时，是否复制售后信息true-copy
    }
}
