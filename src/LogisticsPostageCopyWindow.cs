/*
 * Copies logistics postage settings from one source to a target through copyLogistics after a
 * confirmation. A copy-mode radio, saved in LDB.Cfg, decides where the source comes from. In mode
 * 0 the logistics_match_mode setting picks a fixed global entry, a warehouse list or a shop list;
 * in mode 1 a selector picks a fenxiao level list or a fenxiao list. The target always comes from
 * a level or fenxiao list chosen by a second selector. OnDisplayCopyContent shows the lists that
 * GetOriginId and GetTargetId later read, restoring selector values saved by OnSelectChangeMode.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "fenxiao/fenxiao/logistics/logistics_postage_copy.html",
        Title = "物流资费复制",
        Style = Style.WS_DLGFRAME,
        Width = 450,
        Height = 300)]
    class LogisticsPostageCopyWindow : BaseWindow<object>
    {
        /// <summary>
        /// Read once in OnLoad; it decides which source list mode 0 shows and reads, and whether a
        /// source id of 0 is accepted.
        /// </summary>
        int curMatchMode = default(int);
        int curMatchPattern = default(int);

        protected override void OnLoad()
        {
            curMatchMode = DB.Cfg.Get("logistics_match_mode", 0);
            int copyMode = LDB.Cfg.Get("fx_logistics_copy_mode", 0);
            // The radio saved by the last change is checked. The checked radio's value is then
            // read back, with 0 when none matched, and drives the display.
            this.Q($"[name=copy_mode][value={copyMode}]").SetState(ElementState.STATE_CHECKED);
            //获取copy_mode
            int copy = this.Q("widget[name=copy_mode]:checked").AttrInt("value", 0);
            this.Q("#copy_content").SetAttr("type", copy);
            OnDisplayCopyContent();
        }

        /// <summary>
        /// Persists the new copy mode so the next opening starts in it, then redraws the source and
        /// target lists.
        /// </summary>
        [ButtonStateChanged("widget[name='copy_mode']")]
        void OnFenxiaoLogisticsTypeRadioChanged()
        {
            int copy_mode = this.Q("widget[name=copy_mode]:checked").AttrInt("value", 0);
            LDB.Cfg.Set("fx_logistics_copy_mode", copy_mode);
            OnDisplayCopyContent();
        }

        /// <summary>
        /// Both selectors share this handler and are told apart by id. Each saves its choice in
        /// LDB.Cfg; 0 shows the level list and any other value shows the fenxiao list.
        /// </summary>
        [SelectChanged("#copy_original_mode,#copy_target_mode")]
        void OnSelectChangeMode(Element e)
        {
            var copyE = e.Attr("id");
            if (copyE.Equals("copy_original_mode"))
            {
                int origin_select = this.Q("#copy_original_mode").Value.ToInteger();
                LDB.Cfg.Set("copy_original_mode", origin_select);
                if (origin_select == 0)
                {
                    this.Q("#fenxiao_list").SetStyleAttr("display", "none");
                    this.Q("#fenxiao_level_list").SetStyleAttr("display", "block");
                }
                else
                {
                    this.Q("#fenxiao_list").SetStyleAttr("display", "block");
                    this.Q("#fenxiao_level_list").SetStyleAttr("display", "none");
                }
            }
            else
            {
                int target_select = this.Q("#copy_target_mode").Value.ToInteger();
                LDB.Cfg.Set("copy_target_mode", target_select);
                if (target_select == 0)
                {
                    this.Q("#target_fenxiao_list").SetStyleAttr("display", "none");
                    this.Q("#target_fenxiao_level_list").SetStyleAttr("display", "block");

                }
                else
                {

                    this.Q("#target_fenxiao_list").SetStyleAttr("display", "block");
                    this.Q("#target_fenxiao_level_list").SetStyleAttr("display", "none");
                }
            }
        }

        [Htmlayout.Click("#btn_logistics_copy")]
        void OnClickLogisticsCopy(Element e)
        {
            int origin = 0;
            int copy = this.Q("widget[name=copy_mode]:checked").AttrInt("value", 0);
            origin = GetOriginId();
            var target = GetTargetId();
            // Copy mode 1 needs a nonzero source id; in mode 0 a source of 0 is valid only for the
            // global match mode, since the global entry has value 0.
            if ((((copy == 1 || curMatchMode != 0) && origin == 0) || target == null))
            {
                Alert("请选择复制对象");
                return;
            }
            if (!Confirm("此操作将会覆盖掉目标所有资费，是否继续复制?"))
            {
                return;
            }

            // The copy, the success alert and EndDialog all run inside the DB.Protect scope. If
            // copyLogistics throws, neither the alert nor EndDialog runs.
            using (DB.Protect(true, 180000))
            {
                DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.copyLogistics", copy, origin, target);
                Alert("复制成功");
                EndDialog(1);
            }
        }

        /// <summary>
        /// Returns the Value of whichever target list copy_target_mode selects, with 0 meaning the
        /// level list; a null result makes the caller alert.
        /// </summary>
        object GetTargetId()
        {
            var target = new object();
            var targetOptionVal = this.Q("#copy_target_mode").Value.ToInteger();
            if (targetOptionVal == 0)
            {
                target = this.Q("#target_fenxiao_level_list").Value;
            }
            else
            {
                target = this.Q("#target_fenxiao_list").Value;
            }
            return target;
        }

        /// <summary>
        /// Reads the source id from the list OnDisplayCopyContent shows for the current modes. An
        /// unknown match mode leaves 0, which the caller rejects because curMatchMode is then
        /// nonzero.
        /// </summary>
        int GetOriginId()
        {
            int origin = default(int);
            var copy = this.Q("widget[name=copy_mode]:checked").AttrInt("value", 0);
            if (copy == 0)
            {
                //全局唯一
                switch (curMatchMode)
                {
                    case 0:
                        origin = this.Q("#copy_cfg_original_list").Value.ToInteger();
                        break;
                    case 1:
                        origin = this.Q("#warehouse_list").Value.ToInteger();
                        break;
                    case 2:
                        origin = this.Q("#shop_list").Value.ToInteger();
                        break;
                    default:
                        break;
                }
            }
            else
            {
                var originOptionVal = this.Q("#copy_original_mode").Value.ToInteger();
                if (originOptionVal == 0)
                {
                    origin = this.Q("#fenxiao_level_list").Value.ToInteger();
                }
                else
                {
                    origin = this.Q("#fenxiao_list").Value.ToInteger();
                }
            }
            return origin;
        }

        /// <summary>
        /// Shows the source and target lists that GetOriginId and GetTargetId read for the current
        /// copy mode, using the selector values saved in LDB.Cfg.
        /// </summary>
        void OnDisplayCopyContent()
        {
            var copy = this.Q("widget[name=copy_mode]:checked").AttrInt("value", 0);
            if (copy == 0)
            {
                switch (curMatchMode)
                {
                    // The global entry is inserted at the top of the list with value 0, and the
                    // list is locked on it, so mode 0 with match mode 0 copies from that entry.
                    case 0:
                        Element ele_div = new Element("option", "全局唯一设置");
                        ele_div.SetAttr("value", 0);
                        this.Q("#copy_cfg_original_list popup").Insert(ele_div, 0);
                        this.Q("#copy_cfg_original_list").SetValue(0).SetState(ElementState.STATE_DISABLED);
                        this.Q("#copy_cfg_original_list").SetStyleAttr("display", "block");
                        this.Q("#warehouse_list").SetStyleAttr("display", "none");
                        this.Q("#shop_list").SetStyleAttr("display", "none");
                        this.Q("#fenxiao_list").SetStyleAttr("display", "none");
                        this.Q("#fenxiao_level_list").SetStyleAttr("display", "none");
                        this.Q("#copy_original_mode").SetStyleAttr("display", "none");
                        break;
                    case 1:
                        this.Q("#warehouse_list").SetStyleAttr("display", "block");
                        this.Q("#copy_cfg_original_list").SetStyleAttr("display", "none");
                        this.Q("#shop_list").SetStyleAttr("display", "none");
                        this.Q("#fenxiao_list").SetStyleAttr("display", "none");
                        this.Q("#fenxiao_level_list").SetStyleAttr("display", "none");
                        this.Q("#copy_original_mode").SetStyleAttr("display", "none");
                        break;
                    case 2:
                        // The configured shop is preselected and locked; a missing or negative
                        // fx_shop_id becomes 0.
                        int shop_id = DB.Cfg.Get("fx_shop_id", 0);
                        shop_id = shop_id > 0 ? shop_id : 0;
                        this.Q("#shop_list").SetValue(shop_id).SetState(ElementState.STATE_DISABLED);
                        this.Q("#shop_list").SetStyleAttr("display", "block");
                        this.Q("#copy_cfg_original_list").SetStyleAttr("display", "none");
                        this.Q("#warehouse_list").SetStyleAttr("display", "none");
                        this.Q("#fenxiao_list").SetStyleAttr("display", "none");
                        this.Q("#fenxiao_level_list").SetStyleAttr("display", "none");
                        this.Q("#copy_original_mode").SetStyleAttr("display", "none");
                        break;
                    default:
                        break;
                }

                // Restores the saved target selector and shows the matching target list.
                int target_select = LDB.Cfg.Get("copy_target_mode", 0);
                this.Q("#copy_target_mode").SetValue(target_select);
                if (target_select == 0)
                {
                    this.Q("#target_fenxiao_list").SetStyleAttr("display", "none");
                    this.Q("#target_fenxiao_level_list").SetStyleAttr("display", "block");

                }
                else
                {

                    this.Q("#target_fenxiao_list").SetStyleAttr("display", "block");
                    this.Q("#target_fenxiao_level_list").SetStyleAttr("display", "none");
                }
            }
            else
            {
                // Mode 1 hides every source list and shows the origin selector. It then shows the
                // level or fenxiao list chosen by the restored selector values.
                this.Q("#warehouse_list").SetStyleAttr("display", "none");
                this.Q("#copy_cfg_original_list").SetStyleAttr("display", "none");
                this.Q("#shop_list").SetStyleAttr("display", "none");
                this.Q("#fenxiao_list").SetStyleAttr("display", "none");
                this.Q("#fenxiao_level_list").SetStyleAttr("display", "none");
                this.Q("#copy_original_mode").SetStyleAttr("display", "block");
                int origin_select = LDB.Cfg.Get("copy_original_mode", 0);
                int target_select = LDB.Cfg.Get("copy_target_mode", 0);
                this.Q("#copy_original_mode").SetValue(origin_select);
                this.Q("#copy_target_mode").SetValue(target_select);
                if (origin_select == 0)
                {
                    this.Q("#fenxiao_level_list").SetStyleAttr("display", "block");
                }
                else
                {
                    this.Q("#fenxiao_list").SetStyleAttr("display", "block");
                }
                if (target_select == 0)
                {
                    this.Q("#target_fenxiao_level_list").SetStyleAttr("display", "block");

                }
                else
                {

                    this.Q("#target_fenxiao_list").SetStyleAttr("display", "block");
                }
            }
        }
    }
}
