/*
 * Counts the goods stored at one warehouse position and saves the result as a count move order.
 * OnLoad reads the configuration that decides whether the production date can be edited, how the
 * expiry date is derived and which batch and expiry checks OnSave applies, and it loads the
 * position's current stock rows into #goods_list. The user can then add rows, pick goods and
 * batches in child dialogs, scan barcodes to raise counts, and copy one field's value down every
 * row. OnLostFocus records the UID of the last edited field, which OnClickAppyall needs. OnSave
 * checks each row, asks for confirmation, calls wms.StockPd.makeQcMoveOrder and closes the dialog
 * with IDOK.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using System.Numerics;

using LorreZo.Model;
using System.Security.Cryptography;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_pd/stock_fast_pos_check.html", Title = "货位清点", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    class StockFastPosCheckWindow : BaseWindow<StockFastPosCheck>
    {
        
        /// <summary>
        /// UID of the last field in a goods row that lost focus. It stays 0 until OnLostFocus
        /// writes it, and only OnClickAppyall reads it.
        /// </summary>
        uint lastChangeUid = 0;
        /// <summary>
        /// Set in OnLoad and may be null, so every Play call first checks it and the
        /// use_alert_voice checkbox. "s" plays after a successful scan and "f" after a failed one.
        /// </summary>
        CommonUtil.WaveOut audio;

        /// <summary>
        /// -1表示不开启， 0 表示批次， 1表示有效期， 2表示批次和有效期
        /// </summary>
        protected int checkBatchAndExpireType = -1;
        /// <summary>
        /// 0 禁止录入生产日期  1 根据生产日期计算有效期
        /// </summary>
        protected int type;
        /// <summary>
        /// 是否开启批次的校验 
        /// </summary>
        protected int isOpenCheckBatchAndExpire;
        /// <summary>
        /// 有效期计算方式  1 生产日期+保质期+1天  其他 生产日期+保质期
        /// </summary>
        protected int expireProductionDateType;
        protected override void OnLoad()
        {
            // The default of 0 applies when the key is missing, which disables the production date
            // on every row.
            type = DB.Cfg.Get("pd_qc_date_type", 0);
            expireProductionDateType = DB.Cfg.Get("expire_production_date_type", 0);
            //设置声音
            audio = ControlUtils.LoadStdWave(this, "sf");

            Q("#spec_info").Field("position_no").SetValue(args.PositionNo);
            Q("#goods_list").DbBind("wms.StockSpec.getDetailByPositionAdapter", args.PositionId, args.WarehouseId);

            // These two settings only matter in OnSave. checkBatchAndExpireType has no effect
            // unless isOpenCheckBatchAndExpire is 1.
            isOpenCheckBatchAndExpire= DB.Cfg.Get("stock_pd_check_batch_expire", 0);
            checkBatchAndExpireType = DB.Cfg.Get("stock_pd_check_batch_expire_type", -1);
            if (type == 0)
            {
                // Disables the production date on the rows that DbBind just loaded. OnClickNewRow
                // disables it again on each row it adds, because those rows are created later.
                ForEach(element =>
                {
                    element.Field("production_date").SetState(ElementState.STATE_DISABLED, 0, true);
                }, "#goods_list > tr:not(.header)");
            }

            this.Maximize();
        }

        /// <summary>
        /// 新增
        /// </summary>
        [Click("#btn_new_stock")]
        void OnClickNewRow()
        {
            // With a row selected, the new row is cloned from it and inserted directly below it.
            // With none selected, it is cloned from the hidden template row and appended at the
            // end.
            var body = Q("#goods_list");
            var sel_tr = body.SelectedRow();
            if (sel_tr != null)
            {
                var new_tr = sel_tr.Clone();
                body.Insert(new_tr, sel_tr.Index + 1);
                if (type == 0)
                {
                    new_tr.Field("production_date").SetState(ElementState.STATE_DISABLED, 0, true);
                }
            }
            else
            {
                var tmpl = Q("#goods_list_temp > tr");
                var new_tr = tmpl.Clone();
                body.Append(new_tr, true);
                if (type == 0)
                {
                    new_tr.Field("production_date").SetState(ElementState.STATE_DISABLED, 0, true);
                }
            }
        }

        /// <summary>
        /// 选择商家编码
        /// </summary>
        /// <param name="e"></param>
        /// <param name="evt"></param>
        [MouseClick("[field=spec_no]")]
        void OnSelectGoods(Element e, MouseArguments evt)
        {
            // Only a click on the cell's icon opens the goods picker; clicks elsewhere in the cell
            // do nothing.
            if (!evt.IsOnIcon)
                return;

            GoodsSpecSelectParams param = new GoodsSpecSelectParams();
            // If the picker is cancelled, the row keeps its previous goods.
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param) != IDOK)
                return;

            Element tr = e.SelectParent("tr"); //被编辑那行数据
            // spec_id is stored as row data. OnSave reads it, and scanning matches rows by
            // data-spec_id.
            tr.SetData("spec_id", param.SpecInfo.SpecId).SetAttr("changed", "");
            tr.Field("spec_no").Text = param.SpecInfo.SpecNO;
            tr.Field("goods_no").Text = param.SpecInfo.GoodsNO;
            tr.Field("goods_name").Text = param.SpecInfo.GoodsName;
            tr.Field("spec_name").Text = param.SpecInfo.SpecName;
            tr.Field("spec_code").Text = param.SpecInfo.SpecCode;
            tr.Field("barcode").Text = param.SpecInfo.Barcode;
            // OnProductChange reads validity_days from this cell to work out the expiry date.
            tr.Field("validity_days").Text = param.SpecInfo.ValidityDays.ToString();
        }

        /// <summary>
        /// 选择批次
        /// </summary>
        /// <param name="e"></param>
        [Click(".sel_batch")]
        protected void OnClickBatchSelect(Element e)
        {
            Element tr = e.SelectParent("tr");
            if (tr == null)
            {
                return;
            }

            // The batch picker is narrowed to this row's goods, its defect flag and this
            // warehouse, with OtherBatch off.
            var spec_no = tr.Field("spec_no").StringValue;
            var defect = tr.Field("defect").BoolValue;

            StockBatchSelectParams param = new StockBatchSelectParams
            {
                WarehouseId = args.WarehouseId,
                OtherBatch = false,
                SpecNo = spec_no,
                Defect=defect,
            };
            if (DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, param) == IDOK)
            {
                // batch_id becomes row data, which OnSave's batch check reads. Cancelling the
                // picker leaves the batch as it was.
                tr.SetData("batch_id", param.BatchId);
                tr.Field("batch_no").SetValue(param.BatchNO);
            }

        }

        /// <summary>
        /// 生产日期改变时
        /// </summary>
        [SelectChanged("[field='production_date']")]
        protected void OnProductChange(Element e)
        {
            var tr = e.SelectParent("tr");
            // Parses the picked value; an empty or unparsable production date leaves the expiry
            // date as it is.
            DateTime production_date;
            if (!DateTime.TryParse(e.Field("production_date").StringValue, out production_date))
                return;

            // Only when type is 1 is the expiry date derived. Any other value leaves it for the
            // user to enter.
            if (type == 1)
            {
                var validity_days = tr.Q("td[field='validity_days']").IntegerValue;
                // A shelf life of 0 days leaves the expiry date as it is.
                if (validity_days == 0)
                    return;

                // Example: production day D with 30 validity days gives D+30, or D+31 when
                // expireProductionDateType is 1.
                var expire_date = production_date.Add(TimeSpan.FromDays(validity_days));
                if (expireProductionDateType == 1)
                {
                    expire_date = expire_date.Add(TimeSpan.FromDays(1));
                }
                tr.Q("[field='expire_date']").SetValue(expire_date);
            }
        }

        /// <summary>
        /// 扫描
        /// </summary>
        [Click("#btn_barcode")]
        void OnClickBarcode()
        {
            // The box is cleared straight away, even when the scan fails, so the next scan starts
            // empty.
            string barcode = Q("#edt_barcode").StringValue.Trim();
            Q("#edt_barcode").SetValue("");
            if (barcode == "")
            {
                if (Q("#use_alert_voice").BoolValue && audio != null)
                    audio.Play("f");

                return;
            }

            GoodsBriefInfo gInfo = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode);
            if (gInfo == null)
            {
                Alert("没找到该条码对应的货品");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                if (Q("#use_alert_voice").BoolValue && audio != null)
                    audio.Play("f");
                return;
            }
            // Barcodes of suite goods are rejected with a message and the failure sound.
            if (gInfo.IsSuite)
            {
                Alert("暂不支持组合装");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                if (Q("#use_alert_voice").BoolValue && audio != null)
                    audio.Play("f");
                return;
            }

            // Each scan adds gInfo.TargetNum, not a fixed 1, to the matched goods spec.
            int scan_spec_id = gInfo.TargetId;
            decimal scan_num = gInfo.TargetNum;

            Element tr = null;
            var trs = FindAll($"#goods_list>tr[data-spec_id={scan_spec_id}]");
            // One row with this spec is used directly. With several, exactly one of them must be
            // checked. With none, tr stays null and a new row is added below.
            if (trs.Count == 1)
            {
                tr = trs[0];
            }
            else if (trs.Count > 1)
            {
                trs = trs.FindAll(e => e.GetState(ElementState.STATE_CHECKED));
                if (trs.Count == 0)
                {
                    Alert("该货品在页面中存在多条，请选中要添加数量的行");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }
                else if (trs.Count > 1)
                {
                    Alert("请不要同时选中多行货品");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }
                tr = trs[0];
            }

            if (tr == null)//增加一行
            {
                // The new row is bound from getSpecPdOrderAdapter using the position query's
                // refSQL, so columns map as in the loaded rows. data-spec_id is set so that later
                // scans find the row.
                var row = DB.Row("wms.StockPd.getSpecPdOrderAdapter", scan_spec_id);
                var new_tr = Q("#goods_list_temp > tr").Clone();
                new_tr.AppendTo(Q("#goods_list"), true).Bind(row, refSQL: "wms.StockSpec.getDetailByPositionAdapter").SetAttr("data-spec_id", scan_spec_id);

                // The goods had no row on this position, so book stock starts at 0 and the count
                // starts at the scanned quantity.
                new_tr.Field("stock_num").SetText(0m, true);
                new_tr.Field("new_num").SetText(scan_num, true);

                SelectTableRow(new_tr);

            }
            else//增加数量
            {
                var num_span = tr.Field("new_num");
                // Example: a count of 5 and a scan_num of 1 give 6. The sum is formatted by
                // ModelUtils.ToGoodsNum before it is written back.
                var new_value = num_span.DecimalValue + scan_num;
                num_span.SetValue(ModelUtils.ToGoodsNum(new_value), true);

                SelectTableRow(tr);
            }

            if (Q("#use_alert_voice").BoolValue && audio != null)
                audio.Play("s");
        }

        /// <summary>
        /// Clears every other selection in the table before checking this row. This keeps a single
        /// checked row, which the duplicate-row check in OnClickBarcode depends on. A null row is
        /// ignored.
        /// </summary>
        protected void SelectTableRow(Element tr)
        {
            if (tr == null)
                return;
            Element tbl = tr.SelectParent("table");
            tbl.UnselectAll();
            tr.SetState(ElementState.STATE_CHECKED, 0, true);
            tr.ScrollToView(false);
        }

        [LostFocus("#goods_list > tr [field]")]
        protected void OnLostFocus(Element el)
        {
            lastChangeUid = el.UID;
        }

        /// <summary>
        /// 应用到所有行的该列
        /// </summary>
        [Click("#btn_apply_all")]
        void OnClickAppyall()
        {
            // Nothing happens if no field has lost focus yet or the element can no longer be
            // found.
            var el = Element.ElementByUID(Hwnd(), lastChangeUid);
            if (el == null)
                return;

            // Only elements with a field attribute can be copied. The column is chosen by that
            // attribute's name.
            string changed_field = el.Attr("field");
            if (changed_field == null)
                return;

            // Deleted rows and the header row are skipped.
            string sel = "#goods_list>tr:not([deleted]):not(.header)";
            ForEach(o => o.SetValue(el.Value), $"{sel} [field={changed_field}]");

            // For new_num the value is applied a second time, as a decimal read from the source
            // row.
            if (changed_field == "new_num")
            {
                decimal v = el.SelectParent("tr").Field("new_num").DecimalValue;
                ForEach((e) =>
                {
                    e.Field("new_num").SetValue(v);
                }, sel);
            }
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="e"></param>
        [Click("#btn_save")]
        void OnSave(Element e)
        {
            var body = Q("#goods_list");
            var rows = new List<object>();
            // A new_num cell flagged invalid stops the save before any row is read.
            if (body.Exists("td[field='new_num'][invalid]"))
            {
                Alert("清点数量录入的不是有效数字");
                return;
            }
            foreach (var tr in body.Rows())
            {
                // Only these five values are sent for each row.
                var row = tr.Fields(true, new string[] { "spec_id", "defect", "batch_id", "expire_date", "new_num" });
                var new_num = (string)row["new_num"];

                int spec_id = row.GetValue("spec_id", 0).ToInteger();
                // A row with neither a count nor goods counts as blank and is skipped. A row with
                // only one of them stops the save and is highlighted.
                if (string.IsNullOrEmpty(new_num) && spec_id == 0)
                    continue;
                else
                {
                    if (string.IsNullOrEmpty(new_num))
                    {
                        Alert("请填写数量"); tr.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView(false);
                        return;
                    }
                    if (spec_id == 0)
                    {
                        Alert("请指定货品"); tr.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView(false);
                        return;
                    }
                }

                // Type 0 requires a batch, 1 requires an expiry date and 2 requires both. -1 or
                // any other value checks nothing. An expiry date counts as empty when it is
                // missing or equals "0000-00-00".
                if (isOpenCheckBatchAndExpire == 1)
                {
                    if (checkBatchAndExpireType == 0)
                    {
                        if (!row.ContainsKey("batch_id") || (row["batch_id"]).ToInteger() == 0)
                        {
                            Alert("批次不能为空"); tr.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView(false);
                            return;
                        }

                    }
                    if (checkBatchAndExpireType == 1)
                    {
                        if (!row.ContainsKey("expire_date")
                            || (row["expire_date"]).ToString() == "0000-00-00")
                        {
                            Alert("有效期不能为空"); tr.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView(false);
                            return;
                        }
                    }
                    if (checkBatchAndExpireType == 2)
                    {
                        if (!row.ContainsKey("batch_id") || (row["batch_id"]).ToInteger() == 0 ||
                            !row.ContainsKey("expire_date") || (row["expire_date"]).ToString() == "0000-00-00"
                            )
                        {
                            Alert("批次、有效期不能为空"); tr.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView(false);
                            return;
                        }
                    }
                }

                rows.Add(row);
            }


            var spec_info = new Dictionary<string, object>
            {
                { "position_id", args.PositionId },
                { "warehouse_id", args.WarehouseId },
                { "remark", Q("#spec_info").Field("remark").StringValue },
                { "is_batch_expire", true},//快捷清点，默认带上批次有效期
                { "mask", 1 },
            };

            // Confirmation is asked only after every row has passed, so cancelling keeps the
            // window open with the edits intact.
            if (!Confirm("确认清点"))
                return;

            // The window closes with IDOK only after the server call returns.
            DB.Call("wms.StockPd.makeQcMoveOrder", spec_info, rows, true, false);
            Alert("清点完成");
            EndDialog(IDOK);
        }
    }
}
