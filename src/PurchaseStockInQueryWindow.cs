/*
 * Drives a purchase stock-in list window: it searches orders, shows details, notes, logs and
 * pictures for the checked order, and runs status-changing commands on selected orders. Loading
 * resolves the custom column headers and starts the first search. Clicking a row or switching a
 * bottom tab re-reads the checked row and fills the active tab. Picture edits (add by URL, upload,
 * delete, clear) change only the image area. They reach the database only when Save writes the
 * space-joined URL list. The popup menu enables each command from the checked row's status.
 */
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// Child window built from an HTML view; most handlers below are bound to elements of that view
    /// through the selector attributes on each method.
    /// </summary>
    [Window(View = "stock/stock_in/purchase/purchase_stockin_query.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Title = "采购入库管理", Width = 700, Height = 350)]
    internal class PurchaseStockInQueryWindow : StockInQueryEditableWindow
    {
        /// <summary>
        /// Status code for orders waiting for review. It also sets the default filter and the
        /// read-only threshold, and is passed as the first argument to the log, note and print-log
        /// calls.
        /// </summary>
        private const int STATUS_WAIT_CHECK = 30;
        /// <summary>
        /// Read once in OnLoad; when true, the correction command refuses to run.
        /// </summary>
        private bool purchaseOrderStrongControll = false;
        /// <summary>
        /// Custom property headers for purchase goods, loaded before the detail list is attached so
        /// its columns can use them.
        /// </summary>
        private Dictionary<string, string> custHeaders;

        /// <summary>
        /// Attaches the tab lists to their data sources and applies any warehouse passed in as an
        /// argument. It then runs the first search, so the preset filters take effect on the
        /// initial list.
        /// </summary>
        protected override void OnLoad()
        {
            custHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_GOODS_PROP, "prop", string.Empty, string.Empty, true);
            purchaseOrderStrongControll = DB.Cfg.Get("purchase_order_new_strong_controll", false);
            Q("#stockin_order_detail_list").Xcall("attach2", "wms.stockin.Base.getDetail", custHeaders);
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
            Q("#stockin_order_log_list").Xcall("attach", "wms.StockLog.getInOutLog");
            ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_ORDER, string.Empty, "#purchaseprop", string.Empty, true);

            // With arguments, the status filter is preset to waiting-for-review and the warehouse
            // filter to the value under "warehouse_id". Both are set before OnClickSearch reads
            // the filter bar.
            if (args != null)
            {
                //默认查询待审核的单
                Q("[qp=status]").SetValue(STATUS_WAIT_CHECK, true);
                string warehouseId = (string)((IDictionary)args)["warehouse_id"];
                Q("[qp=warehouse_id]").SetValue(warehouseId, true);
            }

            OnClickSearch();
            // Focus on the stock-in number field is deferred by 10 ms so it is applied after the
            // current load work.
            Window.SetTimeout(
                () =>
                {
                    Q("[qp='stockin_no']").SetState(ElementState.STATE_FOCUS);
                }, 10);
        }

        /// <summary>
        /// Runs on mouse-up in the sinking phase for each picture wrapper. It acts only when the
        /// pointer lies inside the element's foreground image rectangle, which holds the delete
        /// icon.
        /// </summary>
        [MouseEvent("#image_area > div", (uint)MouseEvents.UP | (uint)PHASE_MASK.SINKING)]
        private void clickDelIcon(Element e, MouseArguments evt)
        {
            RECT iconDelRect = e.GetLocation(ElementAreas.FORE_IMAGE_AREA);
            //判断点击点是否在图片上
            if (evt.X > iconDelRect.Right || evt.X < iconDelRect.Left || evt.Y < iconDelRect.Top || evt.Y > iconDelRect.Bottom)
            {
                return;
            }

            Element orderEl = Q("#stockin_order_list >tr:checked");

            if (orderEl == null)
            {
                Alert("请选择采购入库单");
                return;
            }

            if (!Confirm("确定要删除此图片？"))
            {
                return;
            }

            // Removes the wrapper div and its picture from the view only; the stored list changes
            // only after OnSave.
            e.Destroy();
        }

        /// <summary>
        /// Adds a picture from a typed URL after checking its scheme. The picture is shown at once
        /// but saved only by OnSave.
        /// </summary>
        [Click("#btn_add_image")]
        private void OnAddImage()
        {
            Element element = Q("#stockin_order_list >tr:checked");

            if (element == null)
            {
                Alert("请选择采购入库单");
                return;
            }

            TextInput ti = new TextInput() { Title = "请输入图片URL：" };
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { ti }) != IDOK)
            {
                return;
            }

            string url = ti.Value;
            string subUrlStr = url.Substring(0, url.Length >= 7 ? 7 : url.Length);

            if (subUrlStr != "http://" && subUrlStr != "https:/")
            {
                Alert("URL只支持HTTP或HTTPS");
                return;
            }

            Element picture = new Element("picture");
            Element div = new Element("div");
            div.Append(picture);
            Q("#image_area").Append(div);
            ImageService.SetElement(picture, url);
        }

        /// <summary>
        /// Lets the user pick a local PNG, JPG or GIF and uploads it with ImageService.UploadToCOS.
        /// It then shows the returned image name in a new picture. A cancelled dialog or a null
        /// upload result ends without changes.
        /// </summary>
        [Click("#btn_upload_image")]
        private void OnUploadImage()
        {
            Element element = Q("#stockin_order_list >tr:checked");

            if (element == null)
            {
                Alert("请选择采购入库单");
                return;
            }

            string savePath = Utils.GetOpenFile(Hwnd(true), "PNG,JPG,GIF|PNG;*.png;JPG;*.jpg;GIF;*.gif;|");
            if (string.IsNullOrEmpty(savePath))
            {
                return;
            }

            string imageName = ImageService.UploadToCOS(Hwnd(true), savePath);
            if (imageName == null)
            {
                return;
            }

            Element picture = new Element("picture");
            Element div = new Element("div");
            div.Append(picture);
            Q("#image_area").Append(div);
            ImageService.SetElement(picture, imageName);
        }

        /// <summary>
        /// Empties the whole image area after confirmation; like deletion, this is not persisted
        /// until OnSave.
        /// </summary>
        [Click("#btn_clean_image")]
        private void OnCleanImage()
        {
            Element element = Q("#stockin_order_list >tr:checked");

            if (element == null)
            {
                Alert("请选择采购入库单");
                return;
            }

            if (!Confirm("确定要清空此采购入库单的图片？"))
            {
                return;
            }

            Q("#image_area").Clear();
        }
        /// <summary>
        /// Copies every shown picture from the local image cache into the folder chosen in the save
        /// dialog. All copies use the base name the user typed.
        /// </summary>
        [Click("#btn_download")]
        private void OnDownload()
        {
            Element orderEl = Q("#stockin_order_list >tr:checked");

            if (orderEl == null)
            {
                Alert("请选择采购入库单！");
                return;
            }

            Element pictureEl = Q("#image_area > div > picture");

            if (pictureEl == null)
            {
                Alert("选中采购入库单无图片！");
                return;
            }

            string savePath = Utils.GetSaveFile(Hwnd(true), "PNG,JPG,GIF|PNG;*.png;JPG;*.jpg;GIF;*.gif;|");
            string saveFile = Path.GetFileName(savePath);
            // An empty file name means the save dialog returned no usable path, so nothing is
            // copied.
            if (saveFile == string.Empty)
            {
                return;
            }

            // Takes the chosen name without its extension; every copied picture gets the extension
            // of its own cached file instead.
            string saveName = Path.GetFileNameWithoutExtension(saveFile);

            // Pictures are copied from the cache folder under ImageService.GetImageDir(), named by
            // the image name derived from each picture's "original_url".
            string cacheDir = ImageService.GetImageDir() + Path.DirectorySeparatorChar + "cache" + Path.DirectorySeparatorChar;
            int i = 0;
            // Counter i numbers the copies. For a chosen name "photo.png" with a PNG then a JPG
            // cached, the files become "photo.png" and "photo-1.jpg". Each keeps its own cached
            // extension.
            ForEach(element =>
            {
                string originalUrl = element.Attr("original_url");
                string imageName = ImageService.GetImageNameByURL(originalUrl);

                // Pictures whose URL yields no image name are skipped and do not advance the
                // counter.
                if (imageName != null)
                {
                    string fileType = imageName.Substring(imageName.LastIndexOf(".") + 1);
                    string imageFullPath = cacheDir + imageName;
                    string saveSecondName = saveName + "." + fileType;
                    if (i > 0)
                    {
                        saveSecondName = saveName + "-" + i + "." + fileType;
                    }

                    //替换文件名称
                    saveFile = Path.GetFileName(savePath);
                    // Swaps the previous file name in savePath for the new one, so each iteration
                    // writes into the same folder under the next numbered name.
                    savePath = savePath.Replace(saveFile, saveSecondName);

                    // An existing file of the same name is deleted first because File.Copy here is
                    // called without overwrite and would throw on an existing target.
                    if (File.Exists(savePath))
                    {
                        try
                        {
                            File.Delete(savePath);
                        }
                        catch (Exception)
                        {
                            Alert("删除同名文件文件失败！");
                            return;
                        }
                    }

                    File.Copy(imageFullPath, savePath);
                    i++;
                }
            }, "#image_area > div > picture");

            // The saved-folder message appears only if at least one picture was copied.
            if (i != 0)
            {
                Alert("文件已保存到以下路径：" + Path.GetDirectoryName(savePath));
            }
        }

        /// <summary>
        /// Persists the image area for the checked order as the pictures' "original_url" values
        /// joined by spaces. It then refreshes the list.
        /// </summary>
        [Click("#btn_save")]
        private void OnSave()
        {
            Element orderEl = Q("#stockin_order_list >tr:checked");

            if (orderEl == null)
            {
                Alert("请选择采购入库单");
                return;
            }

            int stockinId = orderEl.RecId();
            string imageUrl = string.Empty;
            // Each URL is followed by a space, so two URLs "a" and "b" give "a b ". OnBindTab
            // later splits on spaces and skips the empty trailing piece.
            ForEach(
                element =>
                {
                    string originalUrl = element.Attr("original_url");
                    imageUrl = imageUrl + originalUrl + " ";
                }, "#image_area > div > picture");

            // The joined string, trailing spaces included, must not exceed 2048 characters or
            // nothing is saved.
            if (imageUrl.Length > 2048)
            {
                Alert("图片过多或URL过长(超过了2048字符)");
                return;
            }

            DB.Exec("wms.stockin.Purchase.addImage", stockinId, imageUrl);
            Q("#stockin_order_list").DbRefresh();
        }

        /// <summary>
        /// Builds query parameters from every [qp] element in the filter bar and rebinds the order
        /// list page by page. It then resets the note count and re-attaches the note and log lists.
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> search = this.ToQueryParam(".flat_bar", "[qp]");

            // A status filter of -2 is replaced by the comma-separated pair of the wait-submit
            // status and 30, so both statuses are queried together.
            if (search.ContainsKey("status") && search["status"].ToInteger() == -2)
            {
                search["status"] = string.Join(",", (int)StockInOutStatus.STOCKIN_WAIT_SUBMIT, STATUS_WAIT_CHECK);
            }

            Q("#stockin_order_list").DbPageBind("wms.stockin.Purchase.query", search);
            Q("#note_count").SetValue(string.Empty, true);
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
            Q("#stockin_order_log_list").Xcall("attach", "wms.StockLog.getInOutLog");
        }

        /// <summary>
        /// Shows the checked row's flag and note count and loads its stored image string. It then
        /// lets BindTab fill the bottom tabs with the order id and that string. With no checked row
        /// only the note count is cleared.
        /// </summary>
        [ClickTR("#stockin_order_list")]
        private void OnClickStockOrderList()
        {
            Element element = Q("#stockin_order_list>tr:checked");
            if (element == null)
            {
                Q("#note_count").SetValue(string.Empty, true);
                return;
            }

            int flagId = element.GetData("flag_id", 0);
            Q("#stockin_flag").SetValue(flagId, true);

            int noteCount = element.GetData("note_count", 0);
            // A zero note count is shown as an empty string rather than "0".
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty, true);

            int stockinId = element.RecId();
            string imageUrl = DB.Call("wms.stockin.Purchase.getImage", stockinId) as string;
            this.BindTab("#bottom_tabs", new Action<string, Element, int, string>(OnBindTab), stockinId, imageUrl);
        }

        /// <summary>
        /// Expanding another bottom tab reruns the row handler so the newly shown tab is bound for
        /// the checked order.
        /// </summary>
        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            OnClickStockOrderList();
        }

        /// <summary>
        /// Callback given to BindTab. It binds only the tab whose name matches and ignores unknown
        /// names. The log and note queries receive 30 alongside the order id.
        /// </summary>
        private void OnBindTab(string name, Element el, int stockinId, string imageUrls)
        {
            switch (name)
            {
                case "stockin_order_detail":
                    el.Q("#stockin_order_detail_list").DbBind("wms.stockin.Base.getDetail", stockinId);
                    break;
                case "purchase_order_info":
                    Q("#purchase_order_info").Bind("wms.stockin.Purchase.getPurchaseInfo", stockinId);
                    break;
                case "stockin_order_log":
                    Q("#stockin_order_log_list").DbBind("wms.StockLog.getInOutLog", STATUS_WAIT_CHECK, stockinId);
                    break;
                case "note_list":
                    Q("#note_list").DbBind("setting.CommonNote.queryByOrder", STATUS_WAIT_CHECK, stockinId);
                    break;
                case "stockin_order_img":
                    {
                        // Old picture wrappers are destroyed first so repeated clicks or tab
                        // switches do not stack duplicate pictures.
                        Q("#image_area").A(":root > div").ForEach(e =>
                        {
                            e.Destroy();
                        });
                        if (!string.IsNullOrEmpty(imageUrls))
                        {
                            Element parentElement = Q("#image_area");
                            string[] imageUrlArr = imageUrls.Split(' ');
                            foreach (string imageUrl in imageUrlArr)
                            {
                                Element picture = new Element("picture");
                                Element div = new Element("div");
                                // Empty pieces from consecutive or trailing spaces create no
                                // wrapper.
                                if (!string.IsNullOrEmpty(imageUrl))
                                {
                                    div.Append(picture);
                                    parentElement.Append(div);
                                    ImageService.SetElement(picture, imageUrl);
                                }
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Opens the purchase stock-in editor for the checked order. Orders at status 30 or higher
        /// open read-only. On OK only that order's row is refreshed.
        /// </summary>
        [DblClickTR("#stockin_order_list")]
        private void OnDoubleClickList()
        {
            Element element = Q("#stockin_order_list>tr:checked");
            int stockinId = element.RecId();
            bool isReadonly = false;
            int status = element.GetData("status", 0);

            if (status >= STATUS_WAIT_CHECK)
            {
                isReadonly = true;
            }

            StockinOrderParams @params = new StockinOrderParams()
            {
                StockinOrderId = stockinId,
                IsReadonly = isReadonly
            };

            if (this.DoModal<StockInPurchaseWindow, StockinOrderParams>(null, @params) == IDOK)
            {
                RefreshStockinOrder(stockinId);
            }
        }

        /// <summary>
        /// Reviews the selected orders through the shared batch helper. It shares the check call
        /// with OnClickInspectCheck, which differs only in its texts and in passing true as the
        /// last flag.
        /// </summary>
        [Click("#btn_check")]
        [Command("#mnu_stockin_check")]
        private void OnClickCheck()
        {
            BatchProcessCheck("wms.stockin.Purchase.check", "确定审核入库单嘛?", "采购入库单审核失败列表", true, true, false);
        }

        [Command("#mnu_stockin_inspect_check")]
        private void OnClickInspectCheck()
        {
            BatchProcessCheck("wms.stockin.Purchase.check", "确认入库单质检完成嘛?", "采购入库单确认质检失败列表", true, true, true);
        }

        [Command("#mnu_stockin_cancel")]
        private void OnClickStockinCancel()
        {
            BatchProcess("wms.stockin.Purchase.cancelBatch", "确定要取消入库单吗?", "入库单取消错误列表", true);
        }

        [Click("#btn_edit")]
        [Command("#mnu_stockin_edit")]
        private void OnClickStockinEdit()
        {
            BatchProcess("wms.stockin.Purchase.returnEdit", "确定要返回编辑入库单吗?", "入库单返回编辑错误列表", true);
        }

        /// <summary>
        /// Correction is refused while the strong batch/expiry control setting loaded in OnLoad is
        /// on; otherwise the shared correction flow runs.
        /// </summary>
        [Command("#mnu_stockin_correct")]
        private void OnCommandStockinCorrect()
        {
            if (purchaseOrderStrongControll)
            {
                Alert("采购入库开启了强批次有效期管理不允许使用入库纠错功能");
                return;
            }

            OnCommonStockinCorrect();
        }

        /// <summary>
        /// Before the context menu shows, each item is disabled unless the checked row's status
        /// fits it. Cancel and submit need wait-submit, edit and check need 30, and split,
        /// not-inspect and inspect need need-inspect. Confirm-inspect needs wait-confirm-inspect,
        /// undo-inspect accepts either inspect status, and correction needs finished. With no
        /// checked row nothing is changed.
        /// </summary>
        [UpdatePopupUI("#stock_ctx_menu")]
        private void OnInitPopupMenu(Element e)
        {
            Element element = Q("#stockin_order_list>tr:checked");

            if (element != null)
            {
                int status = Q("#stockin_order_list>tr:checked").GetData("status", 0);
                e.ForEach(o => o.ChangeState(status != (int)StockInOutStatus.STOCKIN_WAIT_SUBMIT, ElementState.STATE_DISABLED), "#mnu_stockin_cancel,#mnu_stockin_submit");
                e.ForEach(o => o.ChangeState(status != STATUS_WAIT_CHECK, ElementState.STATE_DISABLED), "#mnu_stockin_edit,#mnu_stockin_check");
                e.ForEach(o => o.ChangeState(status != (int)StockInOutStatus.STOCKIN_NEED_INSPECT, ElementState.STATE_DISABLED), "#mnu_stockin_split_inspect,#mnu_stockin_not_inspect,#mnu_stockin_inspect");
                e.Q("#mnu_stockin_inspect_check").ChangeState(status != (int)StockInOutStatus.STOCKIN_WAIT_CONFIRM_INSPECT, ElementState.STATE_DISABLED);
                e.Q("#mnu_stockin_ref_inspect").ChangeState(status != (int)StockInOutStatus.STOCKIN_NEED_INSPECT && status != (int)StockInOutStatus.STOCKIN_WAIT_CONFIRM_INSPECT, ElementState.STATE_DISABLED);
                e.Q("#mnu_stockin_correct").ChangeState(status != (int)StockInOutStatus.STOCKIN_FINISHED, ElementState.STATE_DISABLED);
            }
        }

        [Command("#mnu_stockin_submit")]
        private void OnStockinSubmit()
        {
            BatchProcess("wms.stockin.Purchase.submit", string.Empty, "提交错误列表", true);
        }

        /// <summary>
        /// Unlike the other batch commands, it passes false as the last flag and then refreshes the
        /// whole list itself.
        /// </summary>
        [Command("#mnu_stockin_split_inspect")]
        private void OnStockinSplitInspect()
        {
            BatchProcess("wms.stockin.Purchase.splitInspectOrder", string.Empty, "拆分已质检货品错误列表", false);
            Q("#stockin_order_list").DbRefresh();
        }

        [Command("#mnu_stockin_not_inspect")]
        private void OnStockinNotInspect()
        {
            BatchProcess("wms.stockin.Base.notInspect", string.Empty, "标记无需质检错误列表", true);
        }

        [Command("#mnu_stockin_ref_inspect")]
        private void OnStockinRefInspect()
        {
            BatchProcess("wms.stockin.Base.refInspect", string.Empty, "撤销质检返回待审核", true);
        }
        /// <summary>
        /// Rebinds the given order rows, matched by "stockin_id", using the partial query with the
        /// full query name as the other source.
        /// </summary>
        public override void RefreshSelectedStockinOrder(List<int> ids, bool force = true)
        {
            this.RebindSelected("#stockin_order_list", "wms.stockin.Purchase.querySome", "stockin_id", ids, "wms.stockin.Purchase.query", force);
        }

        /// <summary>
        /// Single-order wrapper used after the editor closes with OK.
        /// </summary>
        private void RefreshStockinOrder(int stockinId)
        {
            List<int> ids = new List<int>() { stockinId };
            RefreshSelectedStockinOrder(ids);
        }

        /// <summary>
        /// Prints the selected orders. The plain print button prints on one page and
        /// "#btn_print_more" does not. The current sort type is captured once for the data
        /// callback.
        /// </summary>
        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        private void OnClickPrint(Element btn)
        {
            List<int> ids = Q("#stockin_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要打印的入库单");
                return;
            }

            int sortType = Q("#print_stockin_sort_type").IntegerValue;
            Func<PrintTemplate, List<int>, object, IList> getPrintData = (template, orderIds, ext) =>
            {
                return (IList)DB.Call("wms.stockin.Purchase.getPrintData", orderIds, sortType);
            };

            bool onePage = true;
            if (btn.Test("#btn_print_more"))
            {
                onePage = false;
            }

            // A print log entry is added only when PrintHelper.Print returns true.
            if (PrintHelper.Print(this, "采购入库单", "purchase_stockin", ids, getPrintData, onePage))
            {
                DB.Call("wms.StockLog.addPrintLog", ids, "打印采购入库单", STATUS_WAIT_CHECK);
            }
        }

        /// <summary>
        /// Appends a trimmed remark to every selected order and then refreshes those rows. A
        /// cancelled or blank input changes nothing.
        /// </summary>
        [Command("#mnu_add_remark")]
        private void OnClickAddRemark()
        {
            List<int> ids = Q("#stockin_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择采购单");
                return;
            }

            TextInput ti = new TextInput() { Title = "请输入追加备注:" };
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { ti }) != IDOK)
            {
                return;
            }

            string remark = ti.Value.Trim();

            if (string.IsNullOrEmpty(remark))
            {
                return;
            }

            DB.Exec("wms.stockin.Purchase.addRemark", ids, remark);
            RefreshSelectedStockinOrder(ids);
        }

        /// <summary>
        /// Opens the detail export dialog preset with the current warehouse, provider, purchase
        /// number and stock-in number filters. Missing filters default to 0 or an empty string.
        /// </summary>
        [Click("#btn_export")]
        public void OnClickExportDetail(Element e)
        {
            Dictionary<string, object> search = this.ToQueryParam(".flat_bar", "[qp]");
            int warehouseId = search.GetValue("warehouse_id", 0).ToInteger();
            string providerId = search.GetValue("provider_id", string.Empty).ToString();
            string purchaseNo = search.GetValue("purchase_no", string.Empty).ToString();
            string stockinNo = search.GetValue("stockin_no", string.Empty).ToString();
            StockInPurchaseExportDetailParams @params = new StockInPurchaseExportDetailParams()
            {
                WarehouseId = warehouseId,
                ProviderId = providerId,
                PurchaseNo = purchaseNo,
                StockinNo = stockinNo
            };

            this.DoModal<StockInPurchaseExportDetailWindow, StockInPurchaseExportDetailParams>(null, @params);
        }
    }
}
