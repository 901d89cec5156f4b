/*
 * Maps system goods specs to specs parsed from a marketplace product URL. Parsing picks a purchase
 * account, fills the API spec list, and records the product and provider details in
 * apiProviderInfo. Confirm pairs the selected system row with the selected API row and a quantity
 * ratio, guarding against duplicates through selectedMap. Save sends all pairs either straight to
 * the database, when the provider is bound to a system provider, or through the error-tips dialog
 * for creating or binding one. A full reset follows a successful save.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    class Map1688GoodsParams
    {
        /// <summary>
        /// Holds the ids of the system specs to list. They are passed unchanged to the spec query
        /// on load.
        /// </summary>
        public List<int> sysSpecIdList;
    }

    [Window(View = "goods/1688/map_1688_goods.html",
        Title = "匹配1688商品",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU| Style.WS_THICKFRAME,
        Width = 1000, Height = 600)]
    class Map1688GoodsWindow : BaseWindow<Map1688GoodsParams>
    {
        [Bind("#sys_spec_list")]
        private Element sysSpecList;
        [Bind("#api_spec_list")]
        private Element apiSpecList;
        [Bind("#all_spec_list")]
        private Element allSpecList;

        private bool isBindSysProvider;                    //是否绑定了系统供应商
        private Dictionary<string, Object> apiProviderInfo = new Dictionary<string, Object>();   //该字典存放api供应商的相关信息
        private int accountId;     //供应商所对应的账号编号
        /// <summary>
        /// Keys are "spec_no:api_spec_name" and stop the same pair from being added twice. Entries
        /// are removed when rows are deleted, and all of them when reset clears the pair list.
        /// </summary>
        private HashSet<string> selectedMap = new HashSet<string>();    //已选择的映射集合


        protected override void OnLoad()
        {
            // The same attach call is repeated after every parse, once the list has been refilled.
            Q("#api_spec_list").Xcall("attach", "purchase.ProviderGoods.parse1688Url");

            Q("#sys_spec_list").DbBind("goods.GoodsSpec.querySysSpecFor1688",args.sysSpecIdList);
        }

        [Click("#btn_parse_url")]
        private void OnClickParseUrl()
        {
            // Clearing first matters because apiProviderInfo is filled with Add, and a second
            // parse would otherwise throw on duplicate keys. Confirmed pairs and selectedMap are
            // kept.
            clearParseData();

            //解析url
            String url = Q("[qp='1688_url']").GetValue().ToString();
            if (String.IsNullOrEmpty(url))
                throw new AlertException("请输入地址");

            //获取账号
            IList acctList = (IList)DB.Call("setting.PurchasePlatform.query1688PurchaseAccount");
            // No account opens the account-error dialog, which may set accountId. One account is
            // used directly, and several open a selection window.
            if (acctList.Count == 0)
            {
                Purchase1688ErrorTipsParam param=new Purchase1688ErrorTipsParam();
                if (DoModal<Purchase1688ErrorTipsWindow, Purchase1688ErrorTipsParam>(null, param) == IDOK)
                {
                    accountId = param.accountId;
                }
            }
            else if (acctList.Count == 1)
            {
                accountId = acctList[0].ToInteger();
            }
            else
            {
                accountId = PurchaseAccountWindow.Select(this);
            }

            // Parsing stops here when no account was chosen or set.
            if (accountId == 0)
                return;

            var ret = (IDictionary<string, Object>)DB.Call("purchase.ProviderGoods.parse1688Url", accountId, url);

            IList apiSpecs = (IList)ret["spec_list"];

            foreach (IDictionary<string, Object> dict in apiSpecs)
            {
                // Each parsed spec is a clone of the hidden template row. It keeps name, id, price
                // and cargo number as data, because confirm and save read them from there.
                Q("#api_spec_list_tmp > tr").Clone().AppendTo(apiSpecList).Bind(dict).SetData("spec_name", dict["spec_name"]).SetData("api_spec_id", dict["spec_id"])
                    .SetData("price", dict["price"]).SetData("cargo_number", dict["cargo_number"]);
            }

            apiSpecList.Xcall("attach", "purchase.ProviderGoods.parse1688Url");

            apiProviderInfo.Add("product_id", ret["product_id"].ToString());
            apiProviderInfo.Add("product_url", url);
            apiProviderInfo.Add("member_id", ret["member_id"].ToString());
            apiProviderInfo.Add("subject", ret["subject"].ToString());            

            isBindSysProvider = ret["bind_sys_provider"].ToBool();

            if (isBindSysProvider)
            {
                //供应商已绑定系统供应商，可以直接进行保存(展示系统供应商的名称和代码)

                Q("[qp='sys_provider_name']").SetValue(ret.GetValue("provider_name", String.Empty)).SetData("sys_provider_id", ret.GetValue("sys_provider_id", 0));
                Q("[qp='api_provider_name']").SetValue(ret.GetValue("api_provider_name", String.Empty));
            }

            // This key is added whether or not the provider is bound, so the unbound save path
            // also has it.
            apiProviderInfo.Add("api_provider_name", ret.GetValue("api_provider_name", String.Empty));

        }

        /// <summary>
        /// 解析完毕清理页面数据
        /// </summary>
        private void clearParseData()
        {
            Q("[qp='sys_provider_name']").SetValue(String.Empty);
            Q("[qp='api_provider_name']").SetValue(String.Empty);

            apiSpecList.ListViewClear();

            accountId = 0;
            apiProviderInfo.Clear();

            isBindSysProvider = false;
            
        }

        /// <summary>
        /// 点击确认选择
        /// </summary>
        [Click("#confirm_select")]
        private void OnClickConfirmSelect()
        {
            // A system row and an API row must both be selected to form a pair.
            Element sysSpec = sysSpecList.SelectedRow();
            Element apiSpec = apiSpecList.SelectedRow();
            if (sysSpec == null || apiSpec == null)
            {
                throw new AlertException("请选择行");
            }

            //将除多个字段，添加到该字典中，库存单位ratio，采购单位api_spec_name
            Dictionary<string, Object> addDict = new Dictionary<string, Object>();

            String spacNo=sysSpec.GetData("spec_no", String.Empty);
            String apiSpecName=apiSpec.GetData("spec_name", String.Empty);

            // The key is checked before the quantities are read. An invalid ratio therefore leaves
            // nothing in selectedMap.
            if (selectedMap.Contains(spacNo + ":" + apiSpecName))
            {
                throw new AlertException("您已选择了相同的映射");
            }


            //比率设置

            String specNumStr = Q("[qp='spec_num']").GetValue().ToString();
            String apiNumStr = Q("[qp='api_num']").GetValue().ToString();
            // An empty box counts as 1; text that is no whole number counts as 0, which the range
            // check below refuses.
            int specNum = String.IsNullOrEmpty(specNumStr) ? 1 : (int.TryParse(specNumStr, out int spec) ? spec : 0);
            int apiNum = String.IsNullOrEmpty(apiNumStr) ? 1 : (int.TryParse(apiNumStr, out int api) ? api : 0);

            // Zero, negative and non-numeric entries are all refused before the pair is recorded.
            if (specNum < 1 || apiNum < 1)
            {
                throw new AlertException("数量必须为大于0的整数");
            }

            selectedMap.Add(spacNo + ":" + apiSpecName);

            addDict.Add("sys_spec_no", spacNo);
            addDict.Add("api_spec_name", apiSpecName);
            // The ratio is stored as API quantity over system quantity. For example, an empty
            // system box (1) and an API box of "3" give "3/1".
            addDict.Add("ratio", apiNum + "/" + specNum);

            // The pair row copies the ids, image, price and cargo number onto itself as data, so
            // save needs only this list.
            Q("#all_spec_list_tmp > tr").Clone().AppendTo(allSpecList).Bind(addDict).SetData("sys_spec_id", sysSpec.GetData("spec_id", 0)).SetData("api_spec_id", apiSpec.GetData("api_spec_id", String.Empty))
                .SetData("img_url", apiSpec.Field("image_url").GetValue())
               .SetData("api_spec_name", apiSpecName).SetData("price", apiSpec.GetData("price", (Decimal)0))
                .SetData("cargo_number", apiSpec.GetData("cargo_number", String.Empty));

        }

        [Click("#save")]
        private void OnClickSave()
        {
            if (allSpecList.RowCount() == 0)
            {
                throw new AlertException("请先填写url解析");
            }

            // Each pair row is turned into a dictionary of the listed fields for the database
            // call.
            var apriSpecListStrs = from tr in allSpecList.Rows()
                                   select tr.Fields(true, "sys_spec_id", "api_spec_id", "api_spec_name", "img_url", "price", "ratio", "cargo_number");

            List<Dictionary<string, Object>> datas = new List<Dictionary<string, Object>>();

            apriSpecListStrs.ForEach(el => datas.Add(el));

            // A bound provider saves directly using the system provider id stored on the name
            // field. Any failure resurfaces as an alert, and the page stays unchanged.
            if (isBindSysProvider)
            {
                
                try
                {
                    DB.Call("purchase.ProviderGoods.save1688Goods", datas
                   , Q("[qp='sys_provider_name']").GetData("sys_provider_id", 0), apiProviderInfo["product_id"].ToString(), apiProviderInfo["product_url"].ToString(), apiProviderInfo["subject"].ToString());
                    
                    reset();
                }
                catch (Exception e)
                {
                    throw new AlertException(e.Message);
                }
            }
            else//供应商未绑定系统供应商
            {
                // The dialog defaults are overridden for the mapping case. GOODS_MAP_ERROR
                // switches its two buttons to creating or binding a provider.
                Purchase1688ErrorTipsParam param = new Purchase1688ErrorTipsParam();
                param.title = "商品映射错误";
                param.tipsMsg = "当前1688供应商未绑定系统供应商";
                param.btnLeftTitle = "创建系统供应商";
                param.btnRightTitle = "绑定系统供应商";
                param.mode = Purchase1688ErrorTipsWindow.ViewMode.GOODS_MAP_ERROR;
                param.data = datas;
                param.accountId = accountId;
                param.apiProviderInfo = apiProviderInfo;
                if (DoModal<Purchase1688ErrorTipsWindow, Purchase1688ErrorTipsParam>(null, param) == IDOK)
                    reset();
            }
            
        }

        /// <summary>
        /// 重置匹配1688商品的页面
        /// </summary>
        private void reset()
        {
            // Unlike clearParseData, this also empties the confirmed pairs and selectedMap, so the
            // page starts over.
            Q("[qp='sys_provider_name']").SetValue(String.Empty);
            Q("[qp='api_provider_name']").SetValue(String.Empty);
            apiSpecList.ListViewClear();
            allSpecList.ListViewClear();
            selectedMap.Clear();
            accountId = 0;
            apiProviderInfo.Clear();
            isBindSysProvider = false;
        }

        /// <summary>
        /// 点击删除
        /// </summary>
        [Command("#mnu_del")]
        private void OnClickDel()
        {
            List<Element> seltrs = allSpecList.SelectedRows();

            if (seltrs == null || seltrs.Count == 0)
                return;

            seltrs.ForEach(tr =>
            {
                String spacNo = tr.Field("sys_spec_no").GetValue().ToString();
                String apiSpecName = tr.Field("api_spec_name").GetValue().ToString();
                String sysAndApi = spacNo + ":" + apiSpecName;
                // Dropping the key lets the same pair be confirmed again later.
                selectedMap.Remove(sysAndApi);
                tr.Destroy(true, true);

            });

            apiSpecList.Refresh();
        }

    }

}
