/*
 * Shows calculated purchase suggestions per spec row and turns the checked rows either into a
 * selection handed back to the caller or into purchase orders created in bulk. OnLoad picks the
 * button set from handleType in args.autoInfo, loads the spec custom-property and custom-count
 * column names into specCustHeaders, presets a fixed provider and runs the first search.
 * OnClickSearch is bound to both the calculate and search buttons and rebinds the list from the
 * toolbar inputs plus args.type and args.autoInfo. OnClickPurchase relies on
 * PurchaseOrderSelectProviderWindow writing the provider and warehouse into the same args object.
 * OnBtnBulkPurchase sends the checked rows straight to the database and shows the orders it
 * returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Control;
using CommonUtil;

namespace LorreZo.Control
{
    [WindowAttribute(Title = "智能采购", View = "purchase/purchase_auto/purchase_alarm.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    class PurchaseAlarmWindow : BaseWindow<PurchaseAlarmParams>
    {
        /// <summary>
        /// 规格自定义属性头信息
        /// </summary>
        Dictionary<string, string> specCustHeaders;

        /// <summary>
        /// 初始化智能采购窗口
        /// </summary>
        protected override void OnLoad()
        {
            string handleType = args.autoInfo["handleType"].ToString();
            if (string.IsNullOrEmpty(handleType))
            {
                Alert("页面访问类型错误", false);
                // Closing with IDOK lets the caller go on as if the dialog succeeded,
                // though args.specInfo has not been set here.
                EndDialog(IDOK);
                return;
            }

            //通过不同方判断式，显示不同的界面元素
            if (handleType.Equals("btn_purchase"))
            {
                // Only btn_purchase and btn_bulk_purchase set show_mode; any other non-empty
                // handleType leaves the body without it, but loading still goes on.
                Q("body").SetAttr("show_mode", "btn_purchase", true);
            }
            if (handleType.Equals("btn_bulk_purchase"))
            {
                Q("body").SetAttr("show_mode", "btn_bulk_purchase", true);
            }

            // The headers are kept in a field because every later search passes them to the list
            // bind again, so they must be loaded before the OnClickSearch call below.
            specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", string.Empty, string.Empty, true);
            //添加自定义统计项列头
            Dictionary<string, string> countNames = ControlUtils.LoadCustomCountName(this, string.Empty, true, true);
            specCustHeaders.Append(countNames);

            if (args == null)
            {
                Alert("未设置采购条件", false);
                return;
            }
            //供应商类型为固定供应商时
            if (args.providerID > 0)
            {
                // A positive providerID fills the provider query input, so the first search is
                // already filtered by it; zero or a negative value leaves the input as the view
                // defines it.
                Q("[qp=provider_id]").SetValue(args.providerID, true);
            }

            OnClickSearch();
        }

        /// <summary>
        /// 计算采购建议数量
        /// </summary>
        [Click("#btn_calc,#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            // Dictionary.Add throws if the toolbar already produced a type key, so no [qp] input
            // may use that name.
            queryParam.Add("type", args.type);
            queryParam.Append(args.autoInfo);

            Q("#purchase_auto_spec_list").DbPageBind2("purchase.PurchaseAlarm.autoquery", specCustHeaders, queryParam);
        }

        /// <summary>
        /// 处理采购页面采购单生成
        /// </summary>
        [Click("#btn_purchase")]
        void OnClickPurchase()
        {
            if (!Exists("#purchase_auto_spec_list>tr:checked"))
            {
                Alert("请选择要采购的货品", false);
                return;
            }
            // Copying the toolbar provider into args lets the selection dialog open with it
            // preselected, since that dialog sets its picker whenever providerID is non-zero.
            args.providerID = Q("[qp=provider_id]").IntegerValue;
            // The dialog writes providerID and warehouseID back into this same args object; any
            // result other than IDOK leaves this window open and specInfo untouched.
            int res = this.DoModal<PurchaseOrderSelectProviderWindow, PurchaseAlarmParams>(null, args);
            if (res == IDOK)
            {
                // Maps each checked row's record id to the quantity in its num field, e.g. rows 15
                // and 22 holding 3 and 10.5 give {15: 3, 22: 10.5}.
                Dictionary<int, decimal> specInfo = new Dictionary<int, decimal>();
                ForEach((element) =>
                {
                    int recId = element.RecId();
                    if (specInfo.ContainsKey(recId))
                    {
                        Alert("单品选择重复,请重新选择", false);
                        specInfo.Clear();
                        return;
                    }
                    decimal num = element.Field("num").DecimalValue;
                    specInfo.Add(recId, num);
                }, "#purchase_auto_spec_list>tr:checked");
                args.specInfo = specInfo;
                EndDialog(IDOK);
            }
        }

        /// <summary>
        /// 处理智能采购页面采购单批量生成”按钮点击事件
        /// </summary>
        [Click("#btn_bulk_purchase")]
        void OnBtnBulkPurchase()
        {
            string warehosueTypes = string.Empty;
            // args.type chooses which autoInfo entry holds the comma-separated warehouse ids; any
            // other type stops here before any row is read.
            if (args.type.Equals("alarm"))
            {
                warehosueTypes = args.autoInfo["sel_ware_alarm"].ToString();
            }
            else if (args.type.Equals("custom"))
            {
                warehosueTypes = args.autoInfo["sel_ware_custom"].ToString();
            }
            else
            {
                Alert("没有指定仓库", false);
                return;
            }
            // Each comma-separated piece becomes one id, e.g. "3" gives [3] and passes, while
            // "3,7" gives [3, 7] and is rejected below; Convert.ToInt32 throws on a piece that is
            // not a number.
            string[] ware_Array = warehosueTypes.Split(',');
            int[] wareArray = new int[ware_Array.Length];
            for (int i = 0; i < ware_Array.Length; i++)
            {
                wareArray[i] = Convert.ToInt32(ware_Array[i]);
            }
            if (wareArray == null || wareArray.Length > 1)
            {
                Alert("请选择一个仓库并重新计算", false);
                return;
            }

            if (!Exists("#purchase_auto_spec_list>tr:checked"))
            {
                Alert("请选择要采购的货品", false);
                return;
            }
            if (!Confirm("本操作将根据选中的货品批量生成一个或多个采购单，是否继续？"))
            {
                return;
            }

            // The checks above leave exactly one id, so index 0 is the only warehouse used for
            // every order.
            int warehouse_id = wareArray[0];
            List<Dictionary<string, object>> specInfo = new List<Dictionary<string, object>>();
            ForEach((element) =>
            {
                int recId = element.RecId();
                decimal autoNum = element.Field("num").DecimalValue;
                // A row without a provider yields 0 and is left out, so fewer rows than were
                // checked may reach the database.
                int providerId = element.GetData("provider_id", 0);       //从设置了“供应商”属性的元素的“data-值”属性中获取这个值

                if (providerId != 0)
                {
                    specInfo.Add(new Dictionary<string, object>()
                    {
                        {"provider_id", providerId},
                        {"spec_id", recId},
                        {"num", autoNum},

                        {"purchase_page", "purchaseOrderMgr"} //智能采购批量生成 用到 
                    });
                }

            }, "#purchase_auto_spec_list>tr:checked");
            // Reached when every checked row lacked a provider.
            if (specInfo.Count == 0)
            {
                Alert("请选择有供应商信息的单品进行采购单生成", false);
                return;
            }

            // One call carries the single warehouse and all kept rows; each returned row is read
            // through the column keys below, and the result window opens only when the list is
            // non-empty.
            IList resultList = (IList)DB.Call("purchase.PurchaseAlarm.insertPurchase", warehouse_id, specInfo);
            if (resultList.Count > 0)
            {
                var winArguments = new ErrorListParams()
                {
                    Title = "批量生成采购单明细——结果展示",
                    Head = new TupleList
                    { 
                        {"purchase_no","采购单编号"},
                        {"provider_name","供应商名称"}, 
                        {"provider_no","供应商编号"},
                        {"goods_type_count","货品种类"},
                        {"goods_count","货品总数"},
                        {"goods_fee","货品总额"}
                    },
                    Rows = resultList
                };
                ErrorListWindow.Show(this, winArguments);
            }
        }
    }
}
