/*
 * Drives the window that matches platform goods rows to system goods, showing unmatched rows in
 * #api_goods_list and sending edited rows to goods.ApiGoods procedures to pre-generate, generate,
 * temporarily generate, match or upload spec codes. Searches come from the condition bar or from
 * an imported Excel column, and each import type fills its own slot among the five trailing DbBind
 * arguments. Clicking a spec-code or goods-name cell opens a floating #upload or #search popup
 * under that cell, and general clicks elsewhere hide it again. Three fields carry state between
 * handlers: errorWin holds the last error list, nowuid holds the cell that opened a popup, and
 * lastChangeUid holds the last edited cell, whose value OnApply copies to other rows.
 */
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using static Htmlayout.BehaviorEvents;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Control;
///<summary>货品匹配</summary>
namespace LorreZo.Control {
	
	/// <summary>
	/// The styles give a resizable window with a caption, system menu and min/max boxes, and
	/// WS_EX_TOPMOST keeps it above other windows.
	/// </summary>
	[Window(View = "goods/api_goods/api_goods_match.html",Title="货品匹配",Width=1024,Height=768,Style=Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, ExStyle = ExStyle.WS_EX_TOPMOST | ExStyle.WS_EX_TOOLWINDOW)]
	internal class ApiGoodsMatchWindow : BaseWindow<Object> {
        /// <summary>
        /// Only the most recent error list is kept, because every batch action overwrites this
        /// field, so OnUnload can close only that one.
        /// </summary>
        private ErrorListWindow errorWin = null;
        /// <summary>
        /// Compared in OnUploadLostFocus so that a click on the cell that opened a popup does not
        /// hide that popup again.
        /// </summary>
        uint nowuid = 0;//记录修改的编码图标uid
        /// <summary>
        /// Set by OnColumnsEdit and read by OnApply, which does nothing if no element is found for
        /// this UID.
        /// </summary>
        uint lastChangeUid = 0;//记录修改的字段Element UID
		protected override void OnLoad() {
            // The list is tied to goods.ApiGoods.queryUnMatchGoods, the same query that every
            // search and RebindSelected below uses.
            Q("#api_goods_list").Xcall("attach","goods.ApiGoods.queryUnMatchGoods");
		}
        protected override void OnUnload()
        {
            //关闭批量错误弹窗
            if (errorWin != null)
            {
                // Ends the error list dialog with result 1 so it does not stay open after this
                // window closes.
                errorWin.EndDialog(1);
            }
        }
        [Click("#btn_search")]
        private void OnSearch() {
            // The confirmation appears only when rows are shown; with an empty list there are no
            // edits to lose, so the search runs directly.
            if (Q("#api_goods_list").RowCount() > 0
                    && !Confirm(@"搜索前请您确认改动已保存或无需保存，搜索后未保存部分的改动将消失")) {
                return;
            }
            var query = this.ToQueryParam();
            // The five trailing nulls are the import slots that the OnClickSearchBy* handlers
            // fill, so a plain search clears any earlier import filter.
            Q("#api_goods_list").DbBind("goods.ApiGoods.queryUnMatchGoods", query, null, null, null, null, null);
            // Most actions hide both popups first, so a popup placed over a row does not linger
            // once the list changes or a dialog opens.
            Q("#upload").SetStyleAttr("display", "none");
            Q("#search").SetStyleAttr("display", "none");
        }

        [Click("#btn_download")]
        private void OnClickDownload() {
            // The dialog's result is ignored, and the list is not rebound afterwards.
            this.DoModal<ApiGoodsDownloadWindow, Object>(null, new Object());
            Q("#upload").SetStyleAttr("display", "none");
            Q("#search").SetStyleAttr("display", "none");
        }

        [Click("#btn_set_rule")]
        private void OnModifyRule() {
            this.DoModal<GoodsGenerateRuleWindow, Object>(null, new Object());
            Q("#upload").SetStyleAttr("display", "none");
            Q("#search").SetStyleAttr("display", "none");
        }
        [ClickTR("#api_goods_list")]
        private void OnSelectedApiGoodsList()
        {
            // tr:checked picks the current row, and the query gives null when no row is current.
            var selected = Q("#api_goods_list > tr:checked");
            if (selected == null)
                return;
            // Shows the row's flag in the flag selector, using 0 when the row carries no flag_id
            // data.
            var id = selected.GetData("flag_id", 0);
            Q("#api_goods_match_flag").SetValue( id, true);
        }
        [MouseClick("#btn_search_by_goodsid")]
        private void OnClickSearchByGoodsId() {
            // Every import handler uses the same limits of 39 characters per value and 3000 rows,
            // and reads ColumnData only after IDOK. Unlike OnSearch, these handlers rebind without
            // asking to keep unsaved edits. Goods IDs go into the first slot.
            ExcelColumnImportParams param = new ExcelColumnImportParams() { Title = "导入平台货品ID", ColumnName = "货品ID", MaxCharCount = 39, MaxRowCount = 3000 };
            int result = this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param);
            if (result == IDOK) {
                var query = this.ToQueryParam();
                Q("#api_goods_list").DbBind("goods.ApiGoods.queryUnMatchGoods", query, param.ColumnData, null, null, null, null);
            }
        }
        [MouseClick("#btn_search_by_outerid")]
        private void OnClickSearchByOuterId() {
            // Goods numbers go into the second slot.
            ExcelColumnImportParams param = new ExcelColumnImportParams() { Title = "导入平台货品编号", ColumnName = "平台货品编号", MaxCharCount = 39, MaxRowCount = 3000 };
            int result = this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param);
            if (result == IDOK) {
                var query = this.ToQueryParam();
                Q("#api_goods_list").DbBind("goods.ApiGoods.queryUnMatchGoods", query, null, param.ColumnData, null, null, null);
            }
        }
        [MouseClick("#btn_search_by_specouterid")]
        private void OnClickSearchBySpecOuterId() {
            // Spec codes go into the third slot.
            ExcelColumnImportParams param = new ExcelColumnImportParams() { Title = "导入平台规格编码", ColumnName = "平台规格编码", MaxCharCount = 39, MaxRowCount = 3000 };
            int result = this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param);
            if (result == IDOK) {
                var query = this.ToQueryParam();
                Q("#api_goods_list").DbBind("goods.ApiGoods.queryUnMatchGoods", query, null, null, param.ColumnData, null, null);
            }
        }
        [MouseClick("#btn_search_by_goodsname")]
        private void OnClickSearchByGoodsName() {
            // Goods names go into the fourth slot.
            ExcelColumnImportParams param = new ExcelColumnImportParams() { Title = "导入平台货品名称", ColumnName = "平台货品名称", MaxCharCount = 39, MaxRowCount = 3000 };
            int result = this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param);
            if (result == IDOK) {
                var query = this.ToQueryParam();
                Q("#api_goods_list").DbBind("goods.ApiGoods.queryUnMatchGoods", query, null, null, null, param.ColumnData, null);
            }
        }
        [MouseClick("#btn_search_by_specname")]
        private void OnClickSearchBySpecName() {
            // Spec names go into the fifth slot.
            ExcelColumnImportParams param = new ExcelColumnImportParams() { Title = "导入平台规格名称", ColumnName = "平台规格名称", MaxCharCount = 39, MaxRowCount = 3000 };
            int result = this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param);
            if (result == IDOK) {
                var query = this.ToQueryParam();
                Q("#api_goods_list").DbBind("goods.ApiGoods.queryUnMatchGoods", query, null, null, null, null, param.ColumnData);
            }
        }


        [Click("#btn_pre_generate_goods")]
        private void PreGenerateGoods()
        {
            Q("#upload").SetStyleAttr("display", "none");
            Q("#search").SetStyleAttr("display", "none");

            // Non-header rows are counted, so a list that shows only a header takes this early
            // exit.
            var rowCount = Q("#api_goods_list").RowCount();
            if (rowCount == 0)
            {
                Alert("没有需要预生成系统货品的平台货品");
                return;
            }
            var goodsList = new List<Dictionary<string, Object>>();
            ForEach(delegate (Element element)
            {
                // Sends the platform identifiers together with any match_target_id, so the
                // procedure can suggest system names and codes for each row.
                var row = element.Fields(true, "rec_id", "outer_id", "api_spec_name", "spec_outer_id", "api_goods_name", "match_target_id");
                goodsList.Add(row);
            }, "#api_goods_list > tr:not(.header)");
            // Each returned row is matched back to the list by rec_id. List rows that are missing
            // from the result keep their current values.
            var rows = DB.Rows("goods.ApiGoods.preGenerateGoods", goodsList);
            foreach (var row in rows)
            {
                long id = row["rec_id"].ToLong();
                // rec_id goes into an attribute selector. Returned rows that are no longer listed
                // give null and are skipped.
                var tr = Q("#api_goods_list").Q(string.Format("[rec_id={0}]",id));
                if (tr != null)
                {
                    tr.Field("goods_name").SetValue(row["goods_name"], true);
                    tr.Field("goods_no").SetValue(row["goods_no"], true);
                    tr.Field("spec_name").SetValue(row["spec_name"], true);
                    tr.Field("barcode").SetValue(row["barcode"], true);
                    tr.Field("spec_no").SetValue(row["spec_no"], true);
                }
            }
        }
        #region 批量生成货品
        [Click("#btn_generate_goods")]
		private void OnBatchMake() {
            Q("#upload").SetStyleAttr("display", "none");
            Q("#search").SetStyleAttr("display", "none");
            // This handler takes every non-header row, while OnBatchMakeSelect takes only the
            // selected rows. The confirmation comes after the empty check.
            var rowCount = Q("#api_goods_list").RowCount();
			if (rowCount == 0) {
				Alert("没有需要生成系统货品的平台货品");
				return;
			}
			if (!Confirm("确定要根据所有平台货品生成系统货品?")) {
				return;
			}
            var goodsList = new List<Dictionary<string, Object>>();
            ForEach(delegate (Element element)
            {
                // The values sent are the ones edited in the row, such as a name filled in by
                // pre-generation or matching, not values reread from the database.
                var row = element.Fields(true, "rec_id", "spec_outer_id", "goods_name", "goods_no", "spec_name", "spec_no", "barcode");
                goodsList.Add(row);
            }, "#api_goods_list > tr:not(.header)");
            // A null or empty list means success. Otherwise each item is shown by its order_no and
            // error keys, keyed on order_id.
            var errors = (IList)DB.Call("goods.ApiGoods.generateGoods", goodsList);
            if (errors != null && errors.Count != 0){
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "生成系统货品失败",
                    Key = "order_id",
                    Head = new TupleList(){{ "order_no", "货品名称"},{"error", "失败原因"}},
                    Rows = errors
                });
            }
            else
            {
                Alert("保存成功,等待同步货品数据到后台");
            }
        }
        [MouseClick("#btn_generate_select_goods")]
		private void OnBatchMakeSelect() {
            Q("#upload").SetStyleAttr("display", "none");
            Q("#search").SetStyleAttr("display", "none");
            // Uses the multi-row selection, not the single tr:checked row that the match and
            // delete actions use.
            List<Element> trs = Q("#api_goods_list").SelectedRows();
			if (trs.Count == 0) {
				Alert("没有需要生成系统货品的平台货品");
				return;
			}
			if (!Confirm("确定要根据选中平台货品生成系统货品?")) {
				return;
			}
            var goodsList = new List<Dictionary<string, Object>>();
            foreach (Element e in trs)
            {
                Dictionary<string, Object> row = e.Fields(true, "rec_id", "spec_outer_id", "goods_name", "goods_no", "spec_name", "spec_no", "barcode");
                goodsList.Add(row);
            }
            // Uses the same procedure and error handling as OnBatchMake, but only for the selected
            // rows.
            var errors = (IList)DB.Call("goods.ApiGoods.generateGoods", goodsList);
            if(errors != null && errors.Count != 0){
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "选中生成系统货品失败",
                    Key = "order_id",
                    Head = new TupleList() { { "order_no", "货品名称" }, { "error", "失败原因" } },
                    Rows = errors
                });
            }else{
                Alert("保存成功,等待同步货品数据到后台");
            }
        }
        #endregion
        #region 批量处理标记
        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            // Refreshing the selector after the flag dialog closes makes flags added or renamed
            // there show up.
            this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.PLATFORM_GOODS_MATCH);
            Q("#api_goods_match_flag").DbRefresh();
        }
        #region 手动标记
        [SelectChanged("#api_goods_match_flag")]
        private void OnChgApiGoodsMatchFlag(Element e)
        {
            // The event comes from the selector itself or from an li inside it. A selector option
            // marked unuse is put back to 0 and nothing is saved.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0, true);
                return;
            }
            // The confirmation comes before the selection check, so the user is asked even when no
            // rows are selected.
            if (!Confirm("确定修改平台匹配标记吗？"))
            {
                return;
            }

            List<long> ids = Q("#api_goods_list").SelectedLongRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择货品");
                return;
            }
            // An li carries its flag in the value attribute, defaulting to 0, and the selector
            // gives it as IntegerValue.
            int flagid = (e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue);
            DB.Call("goods.ApiGoods.changeFlagForApiGoodsMatch", ids, flagid);
            RefreshSelectedOrders(ids);
        }
        private void RefreshSelectedOrders(List<long> ids)
        {
            // Reloads only the changed rows through querySomeInfo keyed on rec_id, so the rest of
            // the list and its unsaved edits stay as they are.
            this.RebindSelected("#api_goods_list", "goods.ApiGoods.querySomeInfo", "rec_id", ids, "goods.ApiGoods.queryUnMatchGoods");
        }
        #endregion
        #endregion

        #region 匹配系统货品
		[Click("#btn_match")]
		[Command("#mnu_match_spec")]
		private void OnClickMatch() {
            Q("#upload").SetStyleAttr("display", "none");
            Q("#search").SetStyleAttr("display", "none");
            var selected = Q("#api_goods_list > tr:checked");
            if (selected == null)
                return;
			// match = true opens the dialog for this platform row, with its picture URL, or an
			// empty string when there is none.
			ApiGoodsMatchParams param = new ApiGoodsMatchParams(){ apiGoodsId = selected.RecId(), match = true, url = selected.GetData("pic_url", string.Empty)};
            int result = this.DoModal<GoodsSpecMatchWindow, ApiGoodsMatchParams>(null, param);
            // On IDOK the chosen system goods are written only into the row's cells, and they are
            // saved later by a generate or upload action.
            if (result == IDOK) {
				selected.Field("goods_name").SetValue(param.goodsName, true);
				selected.Field("goods_no").SetValue(param.goodsNo, true);
				selected.Field("spec_name").SetValue(param.specName, true);
				selected.Field("spec_no").SetValue(param.specNo, true);
			}
		}
        #endregion

		[Command("#mnu_delete")]
		private void OnDelete() {
            var selected = Q("#api_goods_list > tr:checked");
            if (selected == null)
                return;
			// Removes the row from the displayed list only, and no procedure is called.
			selected.Destroy(true, true);
		}

        #region 平台规格编码，平台货品名称 列编辑弹窗

        /// <summary>
        /// The HANDLED phase flag lets this handler also see mouse-ups that the edit cell has
        /// already handled.
        /// </summary>
        [MouseEvent("[field=spec_outer_id]", (uint)MouseEvents.UP | (uint)PHASE_MASK.HANDLED)]
        private void OnEditSpecOuterId(Element e) {
            buildPopup(e, 0);
        }

        [MouseEvent("[field=goods_name]", (uint)MouseEvents.UP | (uint)PHASE_MASK.HANDLED)]
        private void OnEditGoodsName(Element e) {
            buildPopup(e, 1);
        }

        /// <summary>
        /// type 0 opens the upload popup and type 1 opens the search popup, and each hides the
        /// other. The row's rec_id is stored on the popup's button so the later click knows its
        /// row. The popup's top-left corner is set at the cell's left edge and bottom edge in
        /// root-relative coordinates, so a cell spanning x 300–420 and y 120–144 puts the popup at
        /// left 300, top 144.
        /// </summary>
        private void buildPopup(Element e, int type) {
            this.nowuid = e.UID;
            Element tr = e.SelectParent("tr");
            RECT rect = e.GetLocation(ElementAreas.ROOT_RELATIVE | ElementAreas.MARGIN_BOX);
            if (type == 0) {
                Q("#search").SetStyleAttr("display", "none");
                Element upload = Q("#upload");
                Q("#btn_popup_upload").SetAttr("rec_id", tr.LongRecId());
                upload.SetStyleAttr("display", "block");
                upload.SetStyleAttr("left", rect.Left);
                upload.SetStyleAttr("top", rect.Bottom);
            } else {
                Q("#upload").SetStyleAttr("display", "none");
                Element search = Q("#search");
                Q("#btn_popup_search").SetAttr("rec_id", tr.LongRecId());
                search.SetStyleAttr("display", "block");
                search.SetStyleAttr("left", rect.Left);
                search.SetStyleAttr("top", rect.Bottom);
            }
        }
        [Click("#operate_popup_cancel")]
        private void OnClickPupupCancel(Element e) {
            Q("#search").SetStyleAttr("display", "none");
            Q("#upload").SetStyleAttr("display", "none");
        }
        [Click("#btn_popup_upload")]
        private void uploadSpec(Element e) {
            // The row is looked up again by the stored rec_id, because the list may have been
            // rebound while the popup was open. In that case the alert is shown.
            var apiGoodsSpecId = e.AttrLong("rec_id");
            Element tr = Q("#api_goods_list").Q(string.Format("[rec_id={0}]", apiGoodsSpecId));
            if (tr == null) {
                Alert("请选择要回传编码的货品");
                return;
            }
            var specNo = tr.Field("spec_outer_id").StringValue;
            // Only an exactly empty value is rejected, so whitespace passes through.
            if (specNo == string.Empty) {
                Alert("编码不能为空");
                return;
            }

            // The match result is written into the row before the error check, so a match succeeds
            // even when the upload fails. synUpdate runs only when the result has no error key.
            Row row = DB.Row("goods.ApiGoods.matchAndUploadSpecNo",apiGoodsSpecId, specNo);
            tr.Field("goods_name").SetValue(row["goods_name"],true);
            tr.Field("goods_no").SetValue(row["goods_no"], true);
            tr.Field("spec_name").SetValue(row["spec_name"], true);
            tr.Field("spec_no").SetValue(row["spec_no"], true);
            if (row.ContainsKey("error")){
                Alert("货品匹配成功,上传编码失败："+row["error"]);
                return;
            }
            
            List<long> ids = new List<long>();
            ids.Add(apiGoodsSpecId);
            DB.Call("goods.ApiGoods.synUpdate",ids);
        }


        [Click("#btn_popup_upload_selected")]
        private void uploadSpecForSelected()
        {
            List<Dictionary<string, Object>> rows = new List<Dictionary<string, Object>>();
            List<long> ids = new List<long>();

            // Sends rec_id and spec_outer_id for every selected row in one batch call.
            List<Element> tr=Q("#api_goods_list").SelectedRows();
            if (tr.Count == 0) {
                Alert("请选择行");
                return;
            }
            foreach (Element t in tr)
            {
               var row = t.Fields(true, "rec_id", "spec_outer_id");
               if (t == null)
               {
                   Alert("请选择要回传编码的货品");
                   return;
               }
               ids.Add(t.RecId());
               rows.Add(row);
            }

            // Each error's order_id is taken as a row id and dropped from ids, so synUpdate gets
            // only the rows that succeeded. The call still runs with an empty list when every row
            // fails.
            IList errors = (IList)DB.Call("goods.ApiGoods.matchAndUploadSpecNoForBatch", rows);
            if (errors != null && errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "回传失败",
                    Key = "order_id",
                    Head = new TupleList() { { "order_no", "平台规格编码" }, { "error", "错误原因" } },
                    Rows = errors
                });
                foreach (IDictionary<string, Object> error in errors)
                {
                    ids.Remove(CommonUtil.ExtensionMethods.ToInteger(error.GetValue("order_id", 0)));
                }
            }
            else
            {
                Alert("回传成功");
            }
            DB.Call("goods.ApiGoods.synUpdate", ids);
        }

        [Click("#btn_popup_search")]
        private void searchGoods(Element e) {
            // Uses the rec_id that buildPopup stored on the search button, looked up again for the
            // same reason as in uploadSpec.
            var apiGoodsSpecId = e.AttrLong("rec_id");
            Element tr = Q("#api_goods_list").Q(string.Format("[rec_id={0}]", apiGoodsSpecId));
            if (tr == null) {
                Alert("请选择要搜索的货品");
                return;
            }
            string goodsName = tr.Field("goods_name").StringValue;

            // match = false opens the dialog as a free search seeded with the row's current goods
            // name instead of a platform row id.
            ApiGoodsMatchParams param = new ApiGoodsMatchParams() { match = false, goodsName = goodsName };
            int result = this.DoModal< GoodsSpecMatchWindow, ApiGoodsMatchParams>(null, param);
            if (result == IDOK) {
                tr.Field("goods_name").SetValue(param.goodsName, true);
                tr.Field("goods_no").SetValue(param.goodsNo, true);
                tr.Field("spec_name").SetValue(param.specName, true);
                tr.Field("spec_no").SetValue(param.specNo, true);
            }
        }
        #endregion
        #region 应用单行的编码
        [MouseClick("#btn_apply_select_row")]
        private void OnClickAppySelectRows()
        {
            // Excludes the header, so a header alone counts as no selection.
            var selector = "#api_goods_list>tr:checked:not(.header)";
            if (Q(selector) == null)
            {
                Alert("请先选中行!");
                return;
            }
            OnApply(selector);
        }
        #endregion
        [Click("#btn_apply_all_by_specno")]
        private void OnClickApplyAllBySpecno()
        {
            //遍历所有行将原编码清除只显示规格编码
            foreach (Element e in Q("#api_goods_list").Rows())
            {
                // Copies each row's system spec_no into its platform spec code cell, replacing
                // whatever was typed there.
                string v = e.Field("spec_no").StringValue;
                e.Field("spec_outer_id").SetValue(v,true);
            }
        }
        [MouseClick("#btn_apply_select_row_by_specno")]
        private void OnClickApplySelectRowsBySpecno()
        {
            // Same copy as the handler above, but only for the selected rows.
            foreach (Element e in Q("#api_goods_list").SelectedRows())
            {
                string v = e.Field("spec_no").StringValue;
                e.Field("spec_outer_id").SetValue(v, true);
            }
        }
        /// <summary>
        /// Clicks are checked in order. A clear-search click resets the conditions and runs a
        /// search, which may ask to keep unsaved edits. Clicks on the popup's upload or cancel
        /// buttons and on the cell stored in nowuid leave the popups open. Any other click or edit
        /// focus hides both popups.
        /// </summary>
        [MouseClick("body,div,table,tr,td")]
        [GotFocus("edit")]
        private void OnUploadLostFocus(Element e)
        {
            if (e.Test(".clear_search")) {
                clearConditionsAvoidSome();
                Q("#btn_search").SendEvent(BUTTON_CLICK, IntPtr.Zero, 0);
            } 
            if (e.Test("#btn_popup_upload") 
                || e.Test("#operate_popup_cancel")) {
               return;
           }
           if (e.UID == this.nowuid) {
               return;
           }
           Q("#upload").SetStyleAttr("display", "none");
           Q("#search").SetStyleAttr("display", "none");
        }
        /// <summary>
        /// Resets the [qp] fields in the .clear_search control's .flat_bar, skipping those marked
        /// keep_qp. A field with defval="0" becomes "0", and one without defval becomes an empty
        /// string. Fields marked avoid_clear keep their value but still lose not_empty, and the
        /// first .more_search loses hq.
        /// </summary>
        public void clearConditionsAvoidSome() {
            Element clear_search = Q(".clear_search");
            if (clear_search == null) {
                return;
            }
            Element condbar = clear_search.SelectParent(".flat_bar");
            if (condbar == null) {
                return;
            }
            List<Element> fields = condbar.FindAll("[qp]:not([keep_qp])");
            foreach (Element field in fields) {
                string val = string.Empty;
                string defval = field.Attr("defval");
                if (defval != null) {
                    val = defval;
                }
                if (!field.Test(".avoid_clear")) {
                    field.SetValue(val, true);
                }
                field.RemoveAttr("not_empty", true);
            }
            Element moreQP = condbar.FindFirst(".more_search");
            if (moreQP != null) {
                moreQP.RemoveAttr("hq", true);
            }
        }
        [Click("#btn_error_rewrite_spec_no_mgr")]
        private void OnClickErrorRewriteSpecNoMgr()
        {
            // The job manager dialog gets a new empty object as its parameter, and its result is
            // ignored.
            object value = new object();
            this.DoModal<RewriteSpecNoErrorJobMgrWindow, Object>(null, value);
        }
        #region 一键生成临时货品

        [Click("#btn_generate_temp_goods")]
        private void OnClickGenerateTempGoods()
        {
            List<Element> selectedRows = Q("#api_goods_list").SelectedRows();
            if (selectedRows.Count == 0)
            {
                // Stops here by throwing AlertException instead of the Alert and return used by
                // the other handlers.
                throw new AlertException("请选择生成系统临时货品的平台货品");
            }
            List<Dictionary<string, Object>> goodsList = new List<Dictionary<string, Object>>();
            selectedRows.ForEach(delegate (Element element)
            {
                // Sends both the platform and the system identifiers, including goods_id, for each
                // selected row.
                var row = element.Fields(true, "rec_id", "api_goods_name", "goods_id", "outer_id", "api_spec_name", "spec_outer_id", "spec_no", "goods_name", "goods_no", "spec_name");
                goodsList.Add(row); 
            });
            var errors = (IList)DB.Call("goods.ApiGoods.generateTemporaryGoods",goodsList);
            if (errors != null && errors.Count != 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "生成临时货品失败",
                    Key = "order_id",
                    Head = new TupleList() { { "order_no", "平台货品名称" }, { "error", "失败原因" } },
                    Rows = errors
                });
            }
            else
            {
                Alert("保存成功");
            }
        }
        #endregion

        /// <summary>
        /// Covers the six editable columns. Only the edited element's UID is recorded here; the
        /// value is read when an apply button is clicked.
        /// </summary>
        [EditValueChanged("#api_goods_list > tr > td > edit[field='spec_outer_id'],#api_goods_list > tr > td > edit[field='goods_name'],#api_goods_list > tr > td > edit[field='goods_no'],#api_goods_list > tr > td > edit[field='spec_name'],#api_goods_list > tr > td > edit[field='spec_no'],#api_goods_list > tr > td > edit[field='barcode']")]
        private void OnColumnsEdit(Element e)
        {
            lastChangeUid = e.UID;
        }

        #region 应用到全部
        [Click("#btn_apply_all")]
        private void OnClickAppyall()
        {
            // Skips rows marked deleted as well as the header.
            var selector = "#api_goods_list>tr:not([deleted]):not(.header)";
            OnApply(selector);
        }

        /// <summary>
        /// Reads the field name and value of the last edited cell and writes that value into the
        /// same field of every row the selector matches, including the source row. Editing
        /// spec_name to "L" in one row and clicking apply-all sets spec_name to "L" in every
        /// non-deleted row. Each matched row is then marked changed="1".
        /// </summary>
        private void OnApply(string selector)
        {
            //列名
            Element lastE = Element.ElementByUID(Hwnd(true), lastChangeUid);
            if (lastE == null) return;
            string f = lastE.Attr("field");
            // 值
            object val = lastE.Value;

            ForEach(delegate (Element e)
            {
                e.SetValue(val, true);
            }, string.Format("{0} [field={1}]", selector, f));

            ForEach(delegate (Element e)
            {
                e.SetAttr("changed", "1", true);
            }, selector);
        }
        #endregion
    }
}
