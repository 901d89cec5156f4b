/*
 * Edits which provinces a set of logistics assignments covers, using a check tree whose root
 * stands for all provinces. On load the tree is rebuilt from the province table and then checked
 * from the stored coverage of the first id in args. A p attribute on the root or on a province
 * records that this state is already saved as covered. Saving compares each check state with its
 * p, writes only the differences for every id in args, and then updates p to match. A stored
 * province id of 0 means every province is covered.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [WindowAttribute(View = "goods/goods_assign/goods_logistics_converage.html",
            Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
            Title = "物流覆盖范围",
            Width = 600, Height = 400)]
    class GoodsLogisticsConverageWindow : BaseWindow<System.Collections.Generic.List<int>>
    {
        protected override void OnLoad()
        {
            OnLoadProvince();

            // Only the first id's coverage is shown; an id of 0 or less skips loading and leaves
            // everything unchecked.
            int id = args[0];
            if (id > 0)
            {
                OnLoadMessage(id);
            }
        }

        void OnLoadProvince()
        {
            var tree = Q("#area_tree >option:first-child");

            // Old province options are destroyed and p cleared, so reopening neither duplicates
            // options nor keeps stale saved marks.
            tree.A(":root > option").ForEach(e => e.Destroy(true, true));
            tree.RemoveAttr("p", true);
            tree.SetState(ElementState.STATE_EXPANDED, 0, true);

            var rs = LDB.Rows("select province_id,name from province");
            foreach (var row in rs)
            {
                var opt = new Element("option", row["name"]);
                opt.SetAttr("value", row["province_id"], true);
                opt.SetState(ElementState.STATE_COLLAPSED, 0, true);
                tree.Append(opt, true);
            }
        }

        void OnLoadMessage(int id)
        {
            var tree = Q("#area_tree >option:first-child");
            int flag = 0;
            var rs = DB.Rows("goods.GoodsAssign.coverageGet", id);
            foreach (var row in rs)
            {
                int province_id = row["province_id"].ToInteger();
                // Province 0 checks the root and every child, but only the root gets p.
                if (province_id == 0)
                {
                    tree.SetAttr("p", string.Empty, true);
                    tree.SetState(ElementState.STATE_CHECKED, 0, true);
                    tree.ForEach((Element element) =>
                    {
                        element.SetState(ElementState.STATE_CHECKED, 0, true);
                    }, ":root > option");
                    continue;
                }

                var menu = tree.Q(string.Format(":root > option[value='{0}']", province_id));
                menu.SetState(ElementState.STATE_CHECKED, 0, true);
                menu.SetAttr("p", string.Empty, true);
                flag = 1;
            }

            // When some provinces are checked but the root is not, the root is shown as partly
            // checked.
            if (!tree.GetState(ElementState.STATE_CHECKED) && flag > 0)
            {
                tree.SetState(ElementState.STATE_INCOMPLETE, 0, true);
            }
        }


        [Click("#btn_save")]
        void OnBtnSave()
        {
            var tree = Q("#area_tree > option:first-child");

            // A checked root means all provinces: the id-0 row is written unless it is already
            // saved, and the per-province writes are skipped.
            if (tree.GetState(ElementState.STATE_CHECKED))
            {
                if (!tree.AttrExists("p"))   // 含部分省份
                {
                    // Saves province 0 with false, the same flag used below to mark a province as
                    // newly checked.
                    DB.Call("goods.GoodsAssign.coverageInsertOrUpdate", args, 0, false);
                    tree.SetAttr("p", string.Empty, true);

                    Alert("设置成功！");
                }

                return;
            }

            // The root is unchecked but was saved, so the id-0 row is written with true, the same
            // flag used below when a province is unchecked.
            if (tree.AttrExists("p"))   // 部分覆盖，含有不选状态
            {
                DB.Call("goods.GoodsAssign.coverageInsertOrUpdate", args, 0, true);
                tree.RemoveAttr("p", true);
            }

            for (int i = 1; i < tree.ChildrenCount; i++)
            {
                Element opt = tree.Child(i);
                int province_id = opt.Attr("value").ToInteger();

                // A saved province that is still checked needs no write. A saved province that is
                // now unchecked is written with true. An unsaved province that is now checked is
                // written with false.
                if (opt.AttrExists("p"))
                {
                    if (opt.GetState(ElementState.STATE_CHECKED))
                    {
                        continue;
                    }
                    // 修改为不选状态
                    DB.Call("goods.GoodsAssign.coverageInsertOrUpdate", args, province_id, true);
                    opt.RemoveAttr("p", true);
                }
                else if (opt.GetState(ElementState.STATE_CHECKED))
                {
                    // 不选修改为选中状态
                    DB.Call("goods.GoodsAssign.coverageInsertOrUpdate", args, province_id, false);
                    opt.SetAttr("p", string.Empty, true);
                }
            }

            Alert("设置成功！");
        }
    }

}
