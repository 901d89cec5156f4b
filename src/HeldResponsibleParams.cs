/*
 * Holds the data passed when opening an accountability record for logistics, sales refund or
 * work-negligence cases: record and template ids, the source order's id, type, number and amount,
 * the responsible object, shop, warehouse, spec ids and image URLs.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 物流追责、销退追责、因工作疏忽给公司造成损失隐患追责参数
    /// </summary>
    class HeldResponsibleParams
    {
        public int responsibleID = 0;        //责任表ID
        public int modelID = 0;              //责任模板ID
        public int orderID = 0;              //单据id
        public int orderType = 0;            //单据类型
        public string orderNO = string.Empty;//单据编号
        public int objectType = 0;           //追责对象
        public int objectId = 0;             //责任对象ID
        public int WarehouseId = 0;          //仓库ID
        public string shopName = string.Empty;//店铺名称
        public int shopId = 0;               //店铺ID
        public decimal OrderAmount = 0;      //金额
        public string objectName = string.Empty;//责任对象名称
        /// <summary>
        /// Has no initializer, so it stays null until a caller assigns it.
        /// </summary>
        public List<int> specIds;
        public string imageUrls = string.Empty;      //图片URL,多张图片逗号分隔
        public int tradeType;                //订单类型
    }
}
