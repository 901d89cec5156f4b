/*
 * Shows the logistics produced by shop authorization and saves the rows the user selects. OnLoad
 * takes one of two paths. When args already carry a non-empty "errorList", it shows only that
 * error table and disables saving. Otherwise it fills the success and error tables from the "list"
 * in "data_map" and stores the computed errorList and message back into args. btnSave turns each
 * selected success row into a logistics record and inserts them. It then leaves "success",
 * "firstLogisticsNo", "shopName" and "shopId" in args for the opener.
 */
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/logistics/new_setting_toys/authorize_logistics.html", Title = "授权结果", Style = Style.WS_OVERLAPPED, Width = 800, Height = 700, ExStyle = ExStyle.WS_EX_APPWINDOW)]
    class AuthorizeLogisticsWindow : BaseWindow<IDictionary<string, object>>
    {
        /// <summary>
        /// Rows that the errorTable call reports for the authorized list. They are also handed back
        /// to the caller through args.
        /// </summary>
        IList errorList;
        public AuthorizeLogisticsWindow()
        {
        }

        protected override void OnLoad()
        {
            //已经存在的或者不可使用的物流无法保存，如有相同的物流请在物流设置中删除
            IList hasErrorList = (IList)args.GetValue("errorList", new List<object>());
            if (hasErrorList.Count > 0)
            {
                Q("#error_logistics_list").DbBind("setting.LogisticsSetting.fillErrorTable", hasErrorList);
                Q("#error").SetStyleAttr("height", "80%");
                Q("#btn_save").SetState(ElementState.STATE_DISABLED);
                Q("#logistic_table").SetStyleAttr("display","none");
                Q("#error_msg").SetText(args["authErrorMsg"].ToString());
            } else 
            {
                // With no "data_map" in args, getMap(null, null, null) supplies an empty map, so
                // every "list" lookup falls back to an empty ArrayList.
                IDictionary<string, object> returnDate = (IDictionary<string, object>)args.GetValue("data_map", NewSettingConfig.getMap(null,null,null));
                Q("#error_logistics_list").DbBind("setting.LogisticsSetting.errorTable", (IList)returnDate.GetValue("list", new ArrayList()));
                Q("#success_logistics_list").DbBind("setting.LogisticsSetting.successTable", (IList)returnDate.GetValue("list", new ArrayList()));
                // 获取保存逻辑使用error_list返回的结果填充
                errorList =  (IList)DB.Call("setting.LogisticsSetting.errorTable", (IList)returnDate.GetValue("list", new ArrayList()));
                // These are read back by AuthShopWindow after the dialog closes. They are assigned
                // by key, so values left in args by an earlier run are replaced.
                args["errorList"] = errorList;
                args["authErrorMsg"] = args.GetValue("error", "");
                // Counts the tr children of the success table minus one, so four tr elements show
                // 3.
                Q("#success_count").SetText("" + (A("#success_logistics_list > tr").Count - 1));
                Q("#error_msg").SetText(args.GetValue("error", ""));
            }
        }

        [Click("#close")]
        void close()
        {
            EndDialog(1);
        }

        [Click("#btn_save")]
        void btnSave()
        {
            // Removing these first keeps the Add calls below from meeting keys left by an earlier
            // save attempt.
            args.Remove("shopName");
            args.Remove("shopId");
            List<Element> checkedTrade = Q("#success_logistics_list").SelectedRows();
            if (checkedTrade.Count == 0)
            {
                Alert("请至少选择一条要保存的物流！");
                return;
            }
            // 保存创建的物流需要以下字段
            //	'ebill_api'				=> 'int',
            //	'logistics_name'		=> 'str',
            //	'logistics_type'		=> 'str',
            //	'app_key'				=> 'str',
            IList<IDictionary<string, object>> add_logistics = new List<IDictionary<string, object>>() { };
            int temp = 0;
            foreach (Element item in checkedTrade)
            {
                IDictionary<string, object> temp_logistics = new Dictionary<string, object>() { };
                temp_logistics.Add("logistics_name", item.GetData("logistics_name", ""));
                temp_logistics.Add("logistics_type", item.GetData("logistics_type", ""));
                temp_logistics.Add("ebill_api", item.GetData("ebill_api", 0));
                // app_key is JSON text built from the row's shop id; a shop_id of 12 gives
                // {"shop_id":12}.
                temp_logistics.Add("app_key", "{\"shop_id\":" + item.GetData("shop_id",0) + "}");
                add_logistics.Add(temp_logistics);
                // temp stays 0 only for the first selected row, so shopName and shopId describe
                // that row's shop alone.
                if (temp == 0)
                {
                    temp += 1;
                    args.Add("shopName", item.GetData("shop_name", ""));
                    args.Add("shopId", item.GetData("shop_id", 0));
                }
            }
            //创建物流
            string firstLogisticsNo = (string)DB.Call("setting.LogisticsSetting.inserts", add_logistics);
            // Drops the cached result of the logistics list query so later reads pick up the new
            // rows.
            Cache.RemoveSQL("setting.Logistics.salesAll");

            args.Add("firstLogisticsNo", firstLogisticsNo);
            args.Add("success", 1);
            
            Alert("保存成功!");
            EndDialog(1);
        }
    }
}
