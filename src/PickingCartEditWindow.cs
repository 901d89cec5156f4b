#region 文件信息
/**********************************************************
* 创建日期：2015年7月7日 10:25:49
* 功能说明：拣货车修改
*
*************************************************************/
#endregion
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// CartId greater than 0 edits that cart; 0 creates a new one in WarehouseId.
    /// </summary>
    class PickingCartEditParams
    {
        public int WarehouseId;
        public int CartId;
    }

    [WindowAttribute(
        View = "stock/stock_sales/pda/picking_cart_edit.html",
        Title = "编辑拣货车",
        Width = 350,
        Height = 400
    )]
    class PickingCartEditWindow : BaseWindow<PickingCartEditParams>
    {
        /// <summary>
        /// Cart type values shown in the #cart_type selector; OnCartTypeChange and OnClickSave
        /// compare against them.
        /// </summary>
        public const byte CART_TYPE_NOMAL = 0;
        public const byte CART_TYPE_BAO_KUAN = 10;
        public const byte CART_TYPE_SC = 20;

        /// <summary>
        /// The pick group forced onto type CART_TYPE_SC carts.
        /// </summary>
        public const int PICK_GROUP_SC = -6;

        public PickingCartEditWindow()
        { }

        protected override void OnLoad()
        {
            if (args.CartId > 0)
            {
                Q("#cart_info")
                    .DbBind("wms.stockout.PickingCart.get", args.CartId);
            }
            else
            {
                SetTitle("新建拣货车");
            }
            // Applied once after the bind, so the field visibility and the pick group state match
            // the loaded or default cart type.
            OnCartTypeChange(Q("#cart_type"));
        }

        [SelectChanged("#cart_type")]
        void OnCartTypeChange(Element e)
        {
            int type = e.IntegerValue;
            // Only type CART_TYPE_BAO_KUAN shows the max goods field; types 0 and 20 hide it, and
            // any other value leaves it as it was.
            if(type == CART_TYPE_NOMAL || type == CART_TYPE_SC)
            {
                Q("#max_goods_count")
                    .SetStyleAttr("display", "none");
            }
            if(type == CART_TYPE_BAO_KUAN)
            {
                Q("#max_goods_count")
                    .SetStyleAttr("display", "block");

            }
            if (type == CART_TYPE_SC)
            {
                // Type CART_TYPE_SC locks the pick group to PICK_GROUP_SC and disables the
                // selector; switching to any other type re-enables it without restoring the old
                // selection.
                Q("#pick_groups")
                    .SetValue(PICK_GROUP_SC, true)
                    .SetAttr("disabled", string.Empty);
            }
            else
            {
                Q("#pick_groups").RemoveAttr("disabled");
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            var param = Q("#cart_info").Fields(false, new string[]
            {
                "cart_no", "cart_type","pick_groups",
                "light_no", "remark", "time_interval", 
                "max_goods_count"
            });
            // A CartId of 0 is sent for a new cart, so one insertOrUpdate call serves both create
            // and edit.
            param["cart_id"] = args.CartId;
            param["warehouse_id"] = args.WarehouseId;

            // The field comes back null when no group is selected; a group is required for every
            // type except CART_TYPE_BAO_KUAN.
            int[] pickGroups = (int[])param["pick_groups"];
            if(param["cart_type"].ToInteger() != CART_TYPE_BAO_KUAN && pickGroups == null)
            {
                Alert("请选择拣货分组");
                return;
            }
            DB.Call("wms.stockout.PickingCart.insertOrUpdate", param);
            // IDOK tells the calling window to refresh its list.
            EndDialog(Window.IDOK);
        }
    }
}
