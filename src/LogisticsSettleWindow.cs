/*
 * Edits one logistics postage settlement order: args holds its id, and 0 means a new order not yet
 * stored. The first pick of delivery orders saves a new order and writes the returned id back into
 * args, and later picks only add orders to it. Deleting, saving and submitting work from the fee
 * list rows, and RefreshOrderDetail rebinds the open tab after each change. A bill import is
 * allowed only while args is 0 and lists its returned rows in the error tab, which stored orders
 * keep hidden.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using System.Collections;

namespace LorreZo.Control
{
    [Window(View = "finance/settle/logistics_settle.html", Title = "邮资结算", Style = Style.WS_POPUP, Width = 540, Height = 320)]
    class LogisticsSettleWindow : BaseWindow<int>
    {
        [Bind("#main_tabs")]
        Element tabs;      //结算单tabs

        #region Load
        protected override void OnLoad()
        {
            //初始化附加数据
            this.BindAttach(new Dictionary<string, string>
                {
                    { "#settle_order_info", "finance.settle.Logistics.get"},
                    { "#logistic_fee_list", "finance.settle.Logistics.getDetail"},
                    { "#error_order_list", "finance.settle.Logistics.getErrOrder"},
                });
            // A stored order loads its header and hides the import error tab. A new order hides
            // the fee tab, because it has no stored detail yet.
            if (this.args > 0)
            {
                Q("#settle_order_info").DbBind("finance.settle.Logistics.get", this.args);
                hideImportError();
            }
            else
                tabs.Q("#logistic_fee").Visible = false;
            Maximize();
        }
        #endregion

        #region Click

        [Click("#btn_select")]
        void OnClickSelect()
        {
            // Only the first returned row's shop_id limits the picker. With no rows, ShopIds stays
            // empty.
            IList customerList = (IList)DB.Call("finance.settle.Logistics.getDistributor");
            List<int> ids = new List<int>();
            if (customerList.Count > 0)
            {
                Dictionary<string, object> row = (Dictionary<string, object>)customerList[0];
                ids.Add((int)row["shop_id"]);
            }
            var param = new StockSaleSelectParams() { ShopIds = ids };

            //打开送货单选择
            if (this.DoModal<StockSaleSelectWindow, StockSaleSelectParams>(null, param) != IDOK) return;
            // Order ids are read from the fee list rows as they stand after the picker closes.
            var orderIdList = SelectedOrderIds();
            bool isNew = (this.args == 0);
            if (isNew)
            {
                //调用保存
                var order = Q("#settle_order_info").Fields();
                var fees = Q("#logistic_fee_list").Rows(true, "id", "order_id", "logistic_type", "feeNum", "fee", "fee_desc", "online_weight", "act_weight");
                // The first pick saves the header, fee rows and order ids together and keeps the
                // returned id, so later picks take the add branch.
                this.args = (int)DB.Call("finance.settle.Logistics.save", new object[] { this.args, order, fees, orderIdList });
            }
            else
            {
                DB.Call("finance.settle.Logistics.add", new object[] { this.args, orderIdList });
            }
            // Does nothing while args is still 0, since no stored order exists to reload.
            RefreshOrderDetail();
        }

        [Click("#btn_import_logistics_bill")]
        void OnClickImportLogisticsBill()
        {
            //已经有了则返回
            if (this.args > 0)
                Alert("已经有邮资结算记录!");
            else
            {
                // A null result ends here with no error tab. Otherwise the returned rows fill the
                // error tab and it is selected.
                IList val = (IList)Q("[import_code=logistics_bill_import]").Xcall("importData");
                if (val == null) return;
                showImportError(val);
            }
        }

        [Click("#btn_abort_import")]
        void OnClickAbortImport()
        {
            Q("[import_code=logistics_bill_import]").Xcall("abortImportAndClose"); //终止导入 关闭window
        }

        [Click("#btn_del")]
        void OnClickDel(Element btn)
        {
            Element table = btn.SelectParent("table");
            if (table.NoneSelectedRow())
            {
                Alert("请选择商品");
                return;
            }
            // At least one row must stay, so checking every row is rejected before anything is
            // removed.
            if (table.FindAll("tr:checked").Count == table.ChildrenCount)
            {
                Alert("不能全部删除");
                return;
            }
            //计算出所有选中行的合计
            List<int> ids = new List<int>();
            List<int> orderIds = new List<int>();
            // Checked rows are removed from the view first. Their ids and order ids then go to del
            // with the settlement id, and the open tab reloads from storage.
            table.FindAll("tr:checked").ForEach(tr =>
            {
                ids.Add(tr.GetData("id", 0));
                orderIds.Add(tr.GetData("order_id", 0));
                tr.Destroy();
            });
            DB.Call("finance.settle.Logistics.del", new object[] { this.args, orderIds, ids });
            RefreshOrderDetail();
        }
        #endregion

        #region Expanded

        [Expanded("#main_tabs")]
        void OnTabExpend()
        {
            this.BindTab("#main_tabs", OnBindTab);
        }

        void OnBindTab(string name, Element el)
        {
            switch (name)
            {
                case "logistic_fee":
                    // Both tabs load by the current args, so after a first save they show the
                    // newly stored order.
                    el.DbBind("finance.settle.Logistics.getDetail", this.args);
                    break;
                case "error_order":
                    el.DbBind("finance.settle.Logistics.getErrOrder", this.args);
                    break;
            }
        }
        #endregion

        #region Command
        [Click("#btn_save")]
        void OnClickSave()
        {
            SaveSettleOrder(0);
        }

        [Click("#btn_submit")]
        void OnClickSubmit()
        {
            SaveSettleOrder(1);
        }
        #endregion

        #region Logic

        //刷新当前选中的明细
        void RefreshOrderDetail()
        {
            if (this.args == 0) return;
            // The open tab keeps tab_key once bound, so it is unbound first to load again.
            this.UnbindTab("#main_tabs");
            this.BindTab("#main_tabs", OnBindTab);
        }

        void SaveSettleOrder(int submitType)
        {
            var order = Q("#settle_order_info").Fields();
            var fees = Q("#logistic_fee_list").Rows(true, "id", "order_id", "logistic_type", "feeNum", "fee", "fee_desc", "online_weight", "act_weight");
            // submitType is 0 from save and 1 from submit. The returned id replaces args before
            // the dialog closes with result 1.
            this.args = (int)DB.Call("finance.settle.Logistics.save", new object[] { this.args, order, fees, SelectedOrderIds(), submitType });
            EndDialog(1);
        }
        #endregion

        #region Util
        //获取当前选择的订单列表
        List<int> SelectedOrderIds()
        {
            List<int> orderIds = new List<int>();
            // Every tr in the fee list counts, and a row without order_id data adds 0.
            Q("#logistic_fee_list").FindAll("tr").ForEach(tr =>
            {
                orderIds.Add(tr.GetData("order_id", 0));
            });
            return orderIds;
        }

        void showImportError(IList val)
        {
            Element tab = Q("#tab_items");
            Element errorOrder_tab = tab.Q("#error_order");
            Element errorOrder_list = errorOrder_tab.Q("#error_order_list");
            // The tab header is found by a name attribute containing error_order, shown inline,
            // bound to the import rows, and then selected.
            tab.Q("li[name*=error_order]").Display = Element.DISPLAY_INLINE;
            errorOrder_list.DbBind(val);
            tab.Xcall("select", "error_order");
        }
        void hideImportError()
        {
            Element tab = Q("#tab_items");
            Element errorOrder_tab = tab.Q("#error_order");
            Element errorOrder_list = errorOrder_tab.Q("#error_order_list");
            tab.Q("li[name*=error_order]").Display = Element.DISPLAY_NONE;
            // Hides the same tab header and clears its list, so no import rows show for a stored
            // order.
            errorOrder_list.ListViewClear();
        }
        #endregion

    }


}
