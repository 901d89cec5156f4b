/*
 * Lists basic measurement units and opens a dialog to add or edit one. The list binds its table on
 * load and reads a configurable cap on enabled units, with a default of 100. It then counts the
 * enabled rows, and that count blocks adding once it reaches the cap. The count is redone after
 * each add, edit or import. The dialog saves through one insert-or-update call and closes with 1.
 */
using CommonUtil;
using Htmlayout;
using LorreZo;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(
        Title = "基本计量单位",
        View = "setting/measure_unit/basic_unit.html",
        Style = Style.WS_BORDER,
        Width = 900,
        Height = 600
    )]
    class BasicUnitWindow : BaseWindow<object>
    {
        /// <summary>
        /// Cap and enabled-unit count; curCount is only current after refreshNumLimit has recounted
        /// the table rows.
        /// </summary>
        int numLimit;
        int curCount;

        protected override void OnLoad()
        {
            Q("#basic_unit").DbBind("setting.MeasureUnit.all");

            numLimit = DB.Cfg.Get("cfg_basic_unit_num_limit", 100);

            refreshNumLimit();
        }

        [Click("#btn_add")]
        void OnAdd()
        {
            // With a cap of 100 and 100 enabled rows, the edit dialog never opens.
            if (curCount >= numLimit)
            {
                Alert("您启用的基本单位数量已达上限，请停用部分基本单位后再继续新增");
                return;
            }

            if (DoModal<BasicUnitEditWindow, int>() == IDOK) 
            {
                Q("#basic_unit").DbRefresh();

                refreshNumLimit();
            }
        }

        [Click("#btn_modify")]
        [DblClickTR("#basic_unit")]
        void OnModify()
        {
            var tr = Q("#basic_unit > tr:checked");

            if (tr == null)
            {
                Alert("请选择要编辑的单位！");
                return;
            }

            int unitId = tr.RecId();

            if (DoModal<BasicUnitEditWindow, int>(null, unitId) == IDOK)
            {
                // Only the edited row is rebound rather than reloading the whole table.
                RefreshBaseUnit(unitId);

                refreshNumLimit();
            }
        }

        [Click("[import_code='basic_unit'] button")]
        void OnImportProp(Element e)
        {
            Q("[import_code='basic_unit']").Import(true);
            
            refreshNumLimit();
        }

        void RefreshBaseUnit(int unitId)
        {
            var data = DB.Row("setting.MeasureUnit.get", unitId);
            var tr = Q($"#basic_unit > tr[rec_id={unitId}]");
            tr.Bind(data, "rec_id", "setting.MeasureUnit.all");
        }

        /// <summary>
        /// 刷新基本单位数量与数量限制
        /// </summary>
        void refreshNumLimit()
        {
            // Header rows are skipped, and a row with no is_disabled data counts as enabled. E.g.
            // three rows, one disabled, cap 2: the count of 2 reaches the cap, both numbers turn
            // red and adding is blocked.
            curCount = 0;
            var rows = A("#basic_unit tr:not(.header)");

            foreach(var tr in rows)
            {
                bool isDisabled = tr.GetData("is_disabled", 0).ToBool();

                if (!isDisabled) 
                {
                    ++curCount;
                }
            }

            Q("#cur_count").SetValue(curCount);
            Q("#total_count").SetValue(numLimit);

            if (curCount >= numLimit)
            {
                Q("#cur_count").SetStyleAttr("color", "red");
                Q("#total_count").SetStyleAttr("color", "red");
            }
            else 
            {
                Q("#cur_count").SetStyleAttr("color", "black");
                Q("#total_count").SetStyleAttr("color", "black");
            }
        }
    }

    [Window(
        Title = "基本计量单位编辑",
        View = "setting/measure_unit/basicunit_edit.html",
        Style = Style.WS_BORDER,
        Width = 600,
        Height = 400
    )]
    class BasicUnitEditWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            // A positive args is an existing unit's id; adding passes none, so nothing is bound
            // and the form starts empty.
            if (args > 0)
            {
                Q("#basic_unit_edit").DbBind("setting.MeasureUnit.get", args);
            }
        }

        [Click("#btn_save")]
        void OnSave()
        {
            // Sends only inputs carrying a field attribute that are not flagged not_update or
            // not_insert.
            var updateParams = Q("#basic_unit_edit").Inputs("[field]:not([not_update]):not([not_insert])");
            DB.Call("setting.MeasureUnit.insertOrUpdate", args, updateParams);

            Alert("保存成功！");
            // The list window refreshes only when this result equals IDOK.
            EndDialog(1);
        }
    }
}
