/*
 * Lets the user pick one or more pick groups for a warehouse and hands the choice back to the
 * caller through the shared params object. OnLoad fills the list from one of two queries,
 * depending on whether recId is set. OnClickSave reads the checked ids from the form. With a recId
 * it confirms and replaces pickGroups. Without one it looks up each group's id and name and
 * appends them to the two lists.
 */
namespace LorreZo.Control
{
    using System;
    using System.Collections.Generic;
    using Htmlayout;
    using CommonUtil;
    using LorreZo.Model;

    /// <summary>
    /// Shared between caller and dialog: the caller sets WarehouseId and recId, and after an OK
    /// result reads pickGroups and pickGroupNames back.
    /// </summary>
    public class ChooseStockoutPickGroupParams{

        public int WarehouseId;
        public int recId;
        public List<int> pickGroups = new List<int>();
        public List<string> pickGroupNames = new List<string>();
        public string pickGroupName = string.Empty;
    }

    [Window(View="setting/choose_pick_group.html", Title="选择拣货分组", Style= Style.WS_POPUP | Style.WS_CAPTION, Width=400, Height=600)]
    internal class ChooseStockoutPickGroupWindow: BaseWindow<ChooseStockoutPickGroupParams>
    {
        const string TITLE = "示例ERP旗舰版";

        protected override void OnLoad()
        {
            var warehouseId = args.WarehouseId;
            // A non-positive warehouse id stops here, so the list stays unbound and nothing can be
            // chosen.
            if (warehouseId <= 0)
            {
                Alert("请选择仓库", false, TITLE);
                return;
            }
            Element listEl = Q("#pick_groups");
            // A positive recId loads the groups through the recId-keyed query; otherwise all
            // groups for the warehouse are loaded.
            if (args.recId > 0)
            {
                listEl.DbBindSelect("setting.Warehouse.queryPickGroups", args.recId);
            }
            else
            {
                listEl.DbBindSelect("setting.Warehouse.queryPickGroupList", new object[] { Convert.ToInt32(warehouseId) });
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            var info = Q("#pick_groups_info").Fields(false, new string[] { "pick_groups" });
            var groupIdsList = (int[])info["pick_groups"];
            // A null array means no group was checked; the dialog stays open.
            if (groupIdsList == null)
            {
                Alert("请选择拣货分组", false, TITLE);
                return;
            }
            if (args.recId > 0)
            {
                if (!Confirm("是否将分组流程应用至选中分组(仓库若未关联选中分组，将自动创建)？",TITLE)) {
                    return;
                }
                // Replaces the list outright, so any ids the caller put in beforehand are dropped.
                args.pickGroups = new List<int>(groupIdsList);
            }
            else
            {
                // Appends rather than replaces, so pickGroups and pickGroupNames stay
                // index-aligned only if both start out the same length.
                System.Collections.IList datas = (System.Collections.IList)DB.Call("setting.CommonFlag.queryPickGroupList", new List<int>(groupIdsList), 0);
                foreach (System.Collections.Generic.IDictionary<string, object> item in datas)
                {
                    args.pickGroups.Add(item["rec_id"].ToInteger());
                    args.pickGroupNames.Add(item["name"].ToString());
                }
            }
            // Result 1 is what tells the caller that the param lists are filled.
            EndDialog(1);
        }
    }
}
