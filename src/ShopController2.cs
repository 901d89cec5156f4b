/*
 * Standalone windows, each taking a shop id as args, that repeat per-shop views of the shop
 * manager: installers, DaiFa role info and the logistics company mapping. Each binds its grid from
 * the shop id on load and calls the same DB procedures as the manager, refreshing the grid after a
 * change.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using System.Linq;
using LorreZo.Model;
using fastJSON;


namespace LorreZo.Control
{
    [Window(View = "setting/shop/home_decoration.html", Title = "家装服务", Width = 1000, Height = 560)]
    class HomeDecorationWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            // With an id of 0 the list stays unbound, and the handlers below also reject 0.
            if (args != 0) {
                Q("#install_list").DbBind("setting.Shop.getInstallerList", args);
            }
        }

        [Click("#loaddown_install")]
        void OnClickLoadownInstall()
        {
            int installer_type = Q("#install_type").IntegerValue;
            if (installer_type == 0)
            {
                Alert("请选择家装服务商类型");
                return;
            }

            if (!Confirm("确定要下载家装服务"))
                return;

            // The shop check comes after the confirmation, so a shop id of 0 still shows the
            // prompt first.
            if (args == 0)
            {
                Alert("选择的店铺无效,请重新选择!");
                return;
            }

            DB.Call("setting.Shop.downloadTopLogisticsInstall", args, installer_type);
            Q("#install_list").DbRefresh();
            Alert("下载成功");
        }

        [Command("#set_install")]
        void OnSetInstall()
        {
            if (args == 0) {
                Alert("请选择的店铺!");
                return;
            }
            var sel = Q("#install_list>tr:checked:not(.header)");
            if (sel == null)
            {
                Alert("请选择要默认的安装服务商");
                return;
            }
            int id = sel.RecId();
            // The shop comes from args here, where the manager reads it from its checked row.
            DB.Call("sales.LogisticsSync.setDefaultInstaller", args, id);
            Q("#install_list").DbRefresh();
        }
    }

    [Window(View = "setting/shop/distribe_manage.html", Title = "淘宝代发管理", Width = 1000, Height = 560)]
    class NewDaiFaInfoWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            refreshInfo();
        }
        [Click("#btn_download")]
        void OnlClickDownload()
        {
            DB.Call("setting.Shop.downloadDaiFaInfo", args);
            refreshInfo();
        }
        void refreshInfo()
        {
            var info = (IDictionary<string, object>)DB.Call("setting.Shop.getShopRoleInfo", args);
            // Same fields as DaiFaInfoWindow, but every SetValue call passes a second argument,
            // true.
            Q("[field=role_type]").SetValue(info["role_type"], true);
            Q("[field=role_id]").SetValue(info["role_id"], true);
            Q("[field=role_name]").SetValue(info["role_name"], true);
            Q("[field=shop_name]").SetValue(info["shop_name"], true);
            Q("#daifa_list").DbBind("setting.Shop.queryShopRoleRelation", args);
        }
    }

    [Window(View = "setting/shop/logistics_company.html", Title = "物流公司", Width = 1000, Height = 560)]
    class LogisticsCompanyWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            // An id of 0 leaves the company list unbound.
            if (args != 0) {
                Q("#company_list").DbBind("setting.Shop.getLogisticsList", args);
            }
        }

        [Click("#btn_download")]
        void OnClickDownLoadLogistics()
        {
            DB.Call("setting.Shop.downloadLogistics", args);
            Q("#company_list").DbRefresh();
            Alert("下载成功");
        }

        [Click("#btn_save")]
        void OnClickSaveLogistics()
        {
            // An empty grid is refused before any list is built. Otherwise the same duplicate-type
            // check as in the manager runs, with the shop id taken from args.
            if(Q("#company_list").RowCount() == 0)
            {
              Alert("物流公司列表为空");
              return;
            }
            List<int> types = new List<int>();
            List<string> codes = new List<string>();
            // 判断列表中物流类别是否有重复的
            foreach (Element e in Q("#company_list").Rows())
            {
                var code = e.GetData("logistics_code", string.Empty);
                var logisticsType = e.Q("[field=logistics_type]").StringValue;
                if (string.IsNullOrEmpty(logisticsType) || logisticsType.Equals("0"))
                    continue;

                string[] types_ = logisticsType.Split(',');
                int i = 0;
                foreach (string type_ in types_)
                {
                    // int.Parse throws on a non-numeric piece. A duplicate type shows its caption
                    // piece at the same index, and nothing is saved.
                    int type = int.Parse(type_);
                    if (types.Contains(type))
                    {
                        string name_ = e.Q("[field=logistics_type] > caption").GetText();
                        string[] name = name_.Split(',');
                        Alert("物流类别" + name[i] + "重复指定");
                        return;
                    }
                    else
                        types.Add(type);
                    codes.Add(code);
                    i++;
                }
            }
            DB.Call("setting.Shop.setLogisticsMap", args, codes, types);
            Alert("保存成功");
        }

    }
}
