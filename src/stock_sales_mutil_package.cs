/*
 * Provides a dialog for registering multiple packages on an order by scanning package barcodes
 * into a list. Each scanned barcode either adds a new row or increases the count of an existing
 * row for the same package id. Double-clicking marks checked rows for deletion. Saving copies
 * every changed row to each order in the id list, and sends the ids of deleted saved rows
 * alongside. The first remaining barcode is then written back to the parameters before the dialog
 * closes with result 1.
 */
using CommonUtil;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// 单品发货操作 (拣货、质检、称重都复用这个界面)
    /// </summary>
    class ScanOperation
    {
        public static int NONE = 0;

        public static int INSPECTION = 1 ;
        public static int WEIGH = 2;
        public static int CONSIGN = 3;

        /// <summary>
        /// 空闲中
        /// </summary>
        public static int FREE = 8;
    }

    /// <summary>
    /// 窗口所需参数
    /// </summary>
    class StockSalesMutilPackageParams
    {
        /// <summary>
        /// 订单Id
        /// </summary>
        public int StockoutId;

        /// <summary>
        /// 包装条码
        /// 登记结束时将第一个包装的条码回填到这里
        /// </summary>
        public string Barcode;

        /// <summary>
        /// Orders that each changed row is copied to on save; it must be non-null, because the save
        /// loop iterates it directly.
        /// </summary>
        public List<int> StockoutIdList;
    }

    [WindowAttribute(View = "stock/stock_sales/stock_sales_mutil_package.html",
    Title = "登记多包装",
    Style = (Htmlayout.Style)0x12010000u,
    Width = 1200,
    Height = 700)]
    class StockSalesMutilPackageWindow : BaseWindow<StockSalesMutilPackageParams>
    {
        /// <summary>
        /// Barcode that triggers an automatic save when scanned; it is loaded only when remote
        /// picking is enabled.
        /// </summary>
        private string stockoutEndPackage = string.Empty;
        private bool openRemotePicking = false;

        protected override void OnLoad()
        {
            Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);

            // Existing package rows for the current order are bound first, so that later scans can
            // match them by target_id.
            Q("#package_mutil_list").DbBind("wms.stockout.Sales.getMutilPackage", args.StockoutId);

            // 获取远程拣货的信息
            IDictionary<string, object> conf = DB.Cfg.GetBatch("stockout_open_remote_picking", "stockout_end_package");
            openRemotePicking = conf.GetValue("stockout_open_remote_picking", false).ToBool();
            // When remote picking is off, the end-package barcode keeps its initial value and no
            // scan can match a configured one.
            if (openRemotePicking)
            {
                stockoutEndPackage = conf.GetValue("stockout_end_package", string.Empty).ToString();
            }
        }

        /// <summary>
        /// 双击行删除所选单品
        /// </summary>
        /// <param name="e"></param>
        [DblClickTR("#package_mutil_list > tr:not(.header)")]
        private void OnDclickGoodsSpec(Element e)
        {
            Element list = Q("#package_mutil_list");
            if (list.NoneSelectedRow())
            {
                Alert("请选择单品");
                return;
            }

            if (!Confirm("确定要删除所选单品吗?"))
            {
                return;
            }

            // Rows already saved (non-zero rec_id) are kept but flagged "deleted" and zeroed, so
            // that save can send their ids for removal. Unsaved rows are only flagged for
            // immediate destruction.
            list.ForEach((element) =>
            {
                if (element.RecId() != 0)
                {
                    element
                        .SetAttr("deleted", string.Empty, false)
                        .SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED, true)
                        .Field("num").SetValue(0m, true)
                        ;
                }
                else
                {
                    // 本身无rec_id的行完全可以直接删除
                    element.SetAttr("bDeleted", 1, false);
                }
            }, "tr:not(.header):checked");

            // 彻底删除
            Q("#package_mutil_list").A(":root>tr[bDeleted]").ForEach(o => o.Destroy());

            // 修正序号
            list.Update().Xcall("fix_seq");
        }

        /// <summary>
        /// Clears the barcode box and refocuses it after the alert, so the next scan starts from an
        /// empty field.
        /// </summary>
        public void showError(string error)
        {
            Alert(error);
            Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
        }

        /// <summary>
        /// 输入条码按钮
        /// </summary>
        [Htmlayout.Click("#btn_input_barcode")]
        private void OnClickInputBarcode()
        {
            string barcode = Q("#edt_barcode").StringValue;
            if (barcode == string.Empty)
            {
                showError("请扫描包装条码");
                return;
            }
            // Checked before the package lookup, so the end barcode saves immediately even if it
            // is not a package barcode.
            if (barcode == stockoutEndPackage)
            {
                // 扫描到结束包装的条码就自动提交保存了
                OnClickBtnSave();
                return;
            }

            GoodsBriefInfo info = GoodsFacade.GetPackageBriefInfoByBarcode(this, barcode,true);
            if (info == null)
            {
                showError("无效包装!");
                return;
            }

            int target_id = info.TargetId;
            // A target id of -1 is rejected as a combination package.
            if (target_id == -1)
            {
                showError("暂不支持组合装包装!");
                return;
            }

            // The package selector is set before addSpec, which reads the new row's name from the
            // selector's checked option.
            Q("[field='package_id']").SetValue(target_id);
            addSpec(target_id, barcode);
            Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
        }

        public void addSpec(int packageId, string barcode)
        {
            // At most one row exists per package id; a rescan updates that row instead of adding
            // another.
            Element temp = Q("#package_mutil_list > tr[data-target_id='" + packageId + "']");

            if (temp == null)
            {
                // 不存在
                Element row = Q("#package_mutil_temp > tr")
                    .Clone()
                    .AppendTo(Q("#package_mutil_list"));

                row.Field("name").SetValue(Q("[field='package_id'] option:checked").GetText());
                row.Field("barcode").SetValue(barcode);
                // New rows start with rec_id 0 and the changed flag, so save treats them as
                // inserts.
                row.Field("num").SetValue(ModelUtils.ToGoodsNum(new decimal(1)));
                row
                    .SetData("target_id", packageId)

                    .SetData("rec_id", 0)
                    .SetAttr("changed", "1")
                    ;
            }
            else
            {
                // For example, a count of 2 becomes 3. A row zeroed by deletion comes back at 1,
                // and removing "deleted" puts it back into the save set.
                temp.Field("num").SetValue(ModelUtils.ToGoodsNum(temp.Field("num").DecimalValue + 1));
                temp.SetAttr("changed", "1");
                temp.RemoveAttr("deleted");
            }
        }

        [Click("#btn_save")]
        public void OnClickBtnSave()
        {
            // Only rows flagged changed and not deleted are saved, with just rec_id, target_id and
            // num per row.
            List<Dictionary<string, object>> changedPackageList = Q("#package_mutil_list").Fields(
                "tr[changed]:not([deleted]):not(.header)",
                "rec_id", "target_id", "num");

            List<int> deleteGoodsList = new List<int>();
            // Deleted rows with rec_id 0 were never saved, so there is nothing to remove for them.
            this.ForEach((element) =>
            {
                int recId = element.RecId();

                if (recId == 0)
                {
                    return;
                }

                deleteGoodsList.Add(recId);

            }, "#package_mutil_list > tr[deleted]");

            List<Dictionary<string, object>> packageList = new List<Dictionary<string, object>>();
            // Every changed row is copied once per order. For example, 2 orders and 3 changed rows
            // give 6 entries, each a separate dictionary stamped with its own stockout_id.
            foreach (int stockout_id in args.StockoutIdList)
            {
                foreach (Dictionary<string, object> changedPackage in changedPackageList)
                {
                    Dictionary<string, object> package = new Dictionary<string, object>(changedPackage);
                    package["stockout_id"] = stockout_id;
                    if (stockout_id != args.StockoutId)
                    {
                        // 已保存行的rec_id只属于当前订单, 其他订单按新行保存
                        package["rec_id"] = 0;
                    }
                    packageList.Add(package);
                }
            }

            DB.Call("wms.stockout.Sales.saveMutilPackage", packageList, deleteGoodsList);

            // The barcode is taken from the first row still shown, after the save call; if every
            // row is deleted, Barcode is left unchanged.
            Element package_element = Q("#package_mutil_list").FindFirst("tr:not([deleted]):not(.header)");
            if (package_element != null)
            {
                args.Barcode = package_element.Field("barcode").StringValue;
            }

            EndDialog(1);
        }
    }
}
