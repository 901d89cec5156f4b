/*
 * Defines bit flags for sales print documents with their config strings and display names, plus
 * the parameter object for a sales print setting dialog.
 */
using System;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using WebSocketSharp;

namespace LorreZo.Control
{
    public static class PrintConstants
    {
        /// <summary>
        /// The flags are powers of two so they can be combined: sendbill | logistics is 3.
        /// </summary>
        public const int ORDER_MASK_SENDBILL = 1;
        public const int ORDER_MASK_LOGISTICS = 2;
        public const int ORDER_MASK_PICKLIST = 4;

        /// <summary>
        /// Maps exactly one flag; a combined value such as 3, or any other number, returns an empty
        /// string.
        /// </summary>
        public static string GetOrderTypeString(int orderType)
        {
            switch (orderType)
            {
                case ORDER_MASK_SENDBILL:
                    return "sendbill";
                case ORDER_MASK_LOGISTICS:
                    return "logistics";
                case ORDER_MASK_PICKLIST:
                    return "picklist";
            }

            return string.Empty;
        }

        public static string GetOrderNameByType(int orderType, int pickBillSize)
        {
            switch (orderType)
            {
                case ORDER_MASK_SENDBILL:
                    return "发货单";
                case ORDER_MASK_LOGISTICS:
                    return "物流单";
                case ORDER_MASK_PICKLIST:
                    // A positive size is appended, so 12 gives "分拣波次(12)"; zero or below gives the
                    // bare name.
                    if (pickBillSize > 0) return "分拣波次(" + pickBillSize + ")";
                    return "分拣波次";
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// The steps of a print plan's queues, as order masks: a chunk whose queue holds both the send
    /// bill and the logistics bill prints them together, in one pass.
    /// </summary>
    public static class PrintPlanPorcess
    {
        public const int SEND_PRINT = PrintConstants.ORDER_MASK_SENDBILL;
        public const int LOGISTICS_PRINT = PrintConstants.ORDER_MASK_LOGISTICS;
        public const int GOODS_PRINT = PrintConstants.ORDER_MASK_PICKLIST;
        public const int BOTH_PASS = SEND_PRINT | LOGISTICS_PRINT;
    }

    class StockSalesPrintSettingParams
    {
        public PrintTemplateType TemplateType = PrintTemplateType.LOCAL;
        public string TemplateId = string.Empty;
        public int OrderType;
        public int LogisticsId;
        public int Copies = 1;
        public string Action = string.Empty;
        public string PrinterName = string.Empty;
        public bool HiddenBtn;
    }
}
