/*
 * Shows a province and city checkbox tree and returns the checked cities. OnLoad adds provinces
 * from the local province table under the first option of #area_tree. It then attaches cities read
 * in province_id order, so a province's node is looked up only when the id changes. Cities listed
 * in args.SelectedArea are pre-checked, and OnRefresh rolls those checks up into province and root
 * states. Save walks the tree and replaces args.SelectedArea with the checked cities, then ends
 * with 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// One selected city together with the province it sits under.
    /// </summary>
    class AddressItem
    {
        public int ProvinceId;
        public int CityId;
        public String ProvinceName;
        public String CityName;
    }
    class AreaSelectParams
    {
        /// <summary>
        /// Left null, the window keeps its default title.
        /// </summary>
        public String Title = null;
        public List<AddressItem> SelectedArea = null;
    }
    [Window(Title = "选择地区", View = "common/area_select.html",
        Style = Style.WS_POPUPWINDOW | Style.WS_VISIBLE | Style.WS_BORDER | Style.WS_THICKFRAME | Style.WS_TABSTOP,
        Width = 760, Height = 540)]
    internal class AreaSelectWindow : BaseWindow<AreaSelectParams>
    {
        public AreaSelectWindow()
        {
        }
        protected override void OnLoad()
        {
            if (args.Title != null)
            {
                this.SetTitle(args.Title);
            }
            // The first option of the tree is the root node; provinces become its children and
            // cities their grandchildren.
            Element root = this.Q("#area_tree > option:first-child");
            root.SetState(ElementState.STATE_COLLAPSED);
            RowSet provinceRow = LDB.Rows("select province_id,name from province");
            foreach (var row in provinceRow)
            {                
                Element province = new Element("option", row["name"]);
                province.SetAttr("value", row["province_id"]);
                province.SetAttr("level", "1");
                province.SetState(ElementState.STATE_COLLAPSED);
                root.Append(province);
            }
            // The ORDER BY keeps a province's cities together, which the cached parent below
            // depends on.
            RowSet cityRow = LDB.Rows("select city_id,name,province_id from city ORDER BY province_id");
            int provinceId = 0;
            Element parent = null;
            foreach (var row in cityRow)
            {
                int pid = (int)row["province_id"];
                int cityId = (int)row["city_id"];
                string name = (string)row["name"];
                if (provinceId != pid)
                {
                    // Looks only at direct children of the root, so a province option is found
                    // once per run of its cities.
                    parent = root.Q(String.Format(":root > option[value='{0}']", pid));
                    provinceId = pid;
                }
                // Cities whose province has no node in the tree are skipped.
                if (parent == null)
                {
                    continue;
                }
                Element city = new Element("option", name);
                city.SetAttr("value", cityId);
                city.SetAttr("level", "2");
                city.SetState(ElementState.STATE_COLLAPSED);
                parent.Append(city);
            }
            root.SetState(ElementState.STATE_EXPANDED);
            if (args.SelectedArea != null)
            {
                foreach (var area in args.SelectedArea)
                {
                    // Pre-selection matches on CityId only; ProvinceId and the names in the item
                    // are not used.
                    var id = area.CityId;
                    Element e = root.Q(String.Format(":root > option > option[value='{0}']", id));
                    if (e != null)
                    {
                        e.SetState(ElementState.STATE_CHECKED);
                    }

                }
                // Province and root states are recomputed only when a prior selection was passed
                // in.
                this.OnRefresh();
            }
        }
        /// <summary>
        /// 刷新树节点状态
        /// </summary>
        private void OnRefresh()
        {
            Element root = this.Q("#area_tree > option:first-child");
            bool reverse = false;
            int total1 = root.ChildrenCount;
            int checked2no = 0;
            // Loops start at index 1, skipping child 0, whose text save uses as the province name,
            // so a node with n children holds n-1 items.
            for (int i = 1; i < total1; i++)
            {
                Element current = root.Child(i);
                int total2 = current.ChildrenCount;
                int checked3no = 0;
                for (int j = 1; j < total2; j++)
                {
                    Element next = current.Child(j);
                    if (next.GetState(ElementState.STATE_CHECKED))
                    {
                        checked3no++;
                    }
                }
                if (checked3no > 0)
                {
                    reverse = true;
                    // For example, a province with 4 children has 3 cities: 2 checked makes it
                    // incomplete, while 3 checked makes it checked and counts it toward the root.
                    if (checked3no < (total2 - 1))
                    {
                        current.SetState(ElementState.STATE_INCOMPLETE);
                    }
                    else
                    {
                        current.SetState(ElementState.STATE_CHECKED);
                        checked2no++;
                    }
                }
                // The root state is recomputed inside the loop once any province has checks, so
                // the last pass decides it: root is checked only when every province counted as
                // fully checked.
                if (reverse)
                {
                    if (checked2no < (total1 - 1))
                    {
                        root.SetState(ElementState.STATE_INCOMPLETE);
                    }
                    else
                    {
                        root.SetState(ElementState.STATE_CHECKED);
                    }
                }
            }
            // Redraws the root so the new states are shown.
            root.Update();

        }
       
        [Click("#btn_save")]
        void OnClickSave()
        {
            Element root = this.Q("#area_tree > option:first-child");

            List<AddressItem> addrList = new List<AddressItem>();
            for (int i = 1; i < root.ChildrenCount; i++)
            {
                Element province = root.Child(i);
                // Provinces are tested with the checked and incomplete flags together; any
                // province that fails the test is skipped along with its cities.
                if (!province.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE))
                {
                    continue;
                }
                int provinceId = province.AttrInt("value", 0);
                // The province name comes from its first child, while each city's name is its own
                // value.
                string provinceName = province.Child(0).StringValue;
                for (int j = 1; j < province.ChildrenCount; j++)
                {
                    var city = province.Child(j);
                    if (!city.GetState(ElementState.STATE_CHECKED))
                    {
                        continue;
                    }
                    int cityId = city.AttrInt("value", 0);
                    string cityName = city.StringValue;
                    addrList.Add(new AddressItem
                    {
                        ProvinceId = provinceId,
                        CityId = cityId,
                        ProvinceName = provinceName,
                        CityName = cityName
                    });
                }
            }
            // The caller's list is replaced, not merged, with the cities checked now.
            args.SelectedArea = addrList;
            EndDialog(1);

        }
    }
}
