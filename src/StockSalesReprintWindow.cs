/*
 * Reprints the logistics label and the send bill for one sales stockout, looked up by a scanned
 * logistics or stockout number, or in pick mode for rows chosen from a wave's pick detail list.
 * OnLoad reads the switches from config, and the checkboxes change those fields in memory
 * afterwards. OnClickConfirm looks up the trade, binds its fields and stores the stockout,
 * logistics and record ids that the print handlers read, then auto-prints if enabled. Most print
 * paths are deferred with SetTimeout and run under BatchPrintUtils.lockProtect. They use the
 * "sales_reprint" context, which is acquired in OnLoad and released in OnUnload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
[Window(View = "stock/stock_sales/stock_sales_reprint.html", Title = "重打单据", Style = Style.WS_POPUPWINDOW | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_CLIPCHILDREN, Width=700, Height=350)]
class StockSalesReprintWindow : BaseWindow<object>
{
  /// <summary>
  /// Loaded in OnLoad; ShowMsg plays it only when enableAudio is set and the load returned
  /// non-null.
  /// </summary>
  WaveOut audio;
  /// <summary>
  /// Auto-print, audio and message-box switches, read from config in OnLoad and then changed in
  /// memory by OnSwitchChange.
  /// </summary>
  bool autoPrintLogistics;
  bool autoPrintSendBill;
  bool enableAudio;
  bool enableMsgbox;
  /// <summary>
  /// When true, both print buttons go to BatchPrint over the selected pick rows instead of the
  /// scanned stockout.
  /// </summary>
  bool reprintPick;
  /// <summary>
  /// Zero means nothing is scanned; the print handlers alert and reset on zero, and reset puts it
  /// back to zero after each single-order print.
  /// </summary>
  int stockoutId;
  int logisticsId;
  bool isMulti;
  /// <summary>
  /// Used only by OnPrintMultiLogistics, as the single record to print when the trade has several
  /// logistics orders.
  /// </summary>
  int logisticsOrderRecId;
  /// <summary>
  /// Shared reference obtained by key in OnLoad, released in OnUnload and cleared after the
  /// settings dialog.
  /// </summary>
  BatchPrintUtils.BatchPrintContext printContext;
  /// <summary>
  /// Read from DB.Cfg rather than LDB.Cfg; when set, each confirm first asks the server for
  /// stockouts matching the number and lets the user pick one.
  /// </summary>
  bool reuseLogisticsNo;
  [Bind("#trade_info")]
  Element tradeInfoElement;
  protected ErrorListWindow errorWin;
  /// <summary>
  /// Template cache used by the preview and print branches of OnPrintMultiLogistics.
  /// </summary>
  SalesPrintTemplateCache templates = new SalesPrintTemplateCache();

  protected override void OnLoad()
  {
    autoPrintLogistics= LDB.Cfg.Get("stockout_sales_logistics_reprint_auto", false);
    autoPrintSendBill = LDB.Cfg.Get("stockout_sales_sendbill_reprint_auto", false);
    enableAudio = LDB.Cfg.Get("stockout_sales_reprint_audio", false);
    enableMsgbox = LDB.Cfg.Get("stockout_sales_reprint_msgbox", false);
    reprintPick = LDB.Cfg.Get("stockout_sales_reprint_pick", false);
    reuseLogisticsNo = DB.Cfg.Get("stockout_reuse_logistics_no", false);
    // Runs after the auto-print flags are loaded, so pick mode switches both of them off again.
    setPickStyle(reprintPick);
    this.Q("#pick_order_detail_list").Xcall("attach", "wms.stockout.Sales.getPickOrderDetailByPickNo");

    // Must be paired with releaseRef under the same key in OnUnload.
    printContext= BatchPrintUtils.BatchPrintContext.getRef("sales_reprint");
    audio = ControlUtils.LoadStdWave(this, "sfn", false);
    // Focus is set on a short timer rather than directly during load.
    Window.SetTimeout(() => { Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS, 0); }, 10);
  }
  protected override void OnUnload()
  {
    BatchPrintUtils.BatchPrintContext.releaseRef("sales_reprint");
  }
  [ButtonStateChanged("widget[type=checkbox]")]
  void OnSwitchChange(Element e)
  {
    // Dispatches on the checkbox's lp_key attribute; keys not listed are ignored.
    switch (e.Attr("lp_key"))
    {
      case "stockout_sales_logistics_reprint_auto":
        autoPrintLogistics = e.BoolValue;
        break;
      case "stockout_sales_sendbill_reprint_auto":
        autoPrintSendBill = e.BoolValue;
        break;
      case "stockout_sales_reprint_audio":
        enableAudio = e.BoolValue;
        break;
      case "stockout_sales_reprint_msgbox":
        enableMsgbox = e.BoolValue;
        break;
      // Goes through setPickStyle so the auto-print flags and their checkboxes change together
      // with the mode.
      case "stockout_sales_reprint_pick":
        setPickStyle(e.BoolValue);
        break;
    }
  }

  void setPickStyle(bool isPickPrint)
  {
    // In pick mode, confirm returns before the auto-print step, so both auto flags are cleared and
    // their checkboxes unchecked and disabled.
    if (isPickPrint)
    {
      autoPrintLogistics = false;
      autoPrintSendBill = false;
      Q("#stockout_sales_logistics_reprint_auto").SetState(0, ElementState.STATE_CHECKED).SetState(ElementState.STATE_DISABLED, 0, true);
      Q("#stockout_sales_sendbill_reprint_auto").SetState(0, ElementState.STATE_CHECKED).SetState(ElementState.STATE_DISABLED, 0, true);
      Q("#only_trade").SetStyleAttr("display", "none");
      Q("#pick_table").SetStyleAttr("display", "block");
    }
    else
    {
      // Leaving pick mode only re-enables the checkboxes; the auto flags stay false until the user
      // checks them again.
      Q("#stockout_sales_logistics_reprint_auto").SetState(0, ElementState.STATE_DISABLED, true);
      Q("#stockout_sales_sendbill_reprint_auto").SetState(0, ElementState.STATE_DISABLED, true);
      Q("#only_trade").SetStyleAttr("display", "block");
      Q("#pick_table").SetStyleAttr("display", "none");
    }

    reprintPick = isPickPrint;
  }


  [Event(Code = 1, Cmd = 32771, Target="#edt_sendto,#edt_adrr")]
  void OnShowPhone(Element e, MouseArguments evt)
  {
    // A positive report type means decryption needs settings first; cancelling that dialog returns
    // without showing anything.
    int reportType =(int) DB.Call("sales.Decrypt.getDecryptReportInfo", "stockout", stockoutId);
    int decryptType = 0;
    int expireDate = 0;
    if(reportType>0)
    {
      DecryptSettingParam p = new DecryptSettingParam() { ReportType = reportType };
      if (DoModal<DecryptSettingWindow, DecryptSettingParam>(null, p) == IDOK)
      {
        decryptType = p.DecryptType;
        expireDate = p.ExpireDate;
      }
      else
      {
        return;
      }
    }
    // When no report is needed, decryptType and expireDate are passed as 0.
    PddVirtualUtil.OnShowStockoutPlain(e, evt, stockoutId, 1, decryptType, expireDate);
  }

  void reset()
  {
    // Zeroing stockoutId makes the print buttons refuse until the next successful scan.
    stockoutId = 0;
    logisticsId = 0;
    isMulti=false;
    logisticsOrderRecId=0;

    tradeInfoElement.ForEach((Element e)=> { e.SetValue(String.Empty); }, "[field]");

    Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS, 0);
  }

  bool ShowErrorList(Window owner, IList errorList)
  {
    // Returns true only when a list is shown and the caller should stop; an empty list hides any
    // earlier list window.
    if (errorList.Count == 0)
    {
      HideErrorList();
      return false;
    }

    TupleList btns = new TupleList() { { String.Empty, "选择出库单" } };
    errorWin = ErrorListWindow.Show(
      owner,
      new ErrorListParams
      {
        Title = "出库单信息列表",
        Head = new TupleList { { "order_no", "出库单单号" }, { "error", "备注信息" }, { "name","状态"} },
        Rows = errorList,
        Key = "order_no",
        Buttons = btns,
        Click = (Window self, string btn) => { ErrorListHandle(self,btn); },
        DblClick = OnDblClickErrorList
      }
    );
    return true;
  }

  void OnDblClickErrorList(Window self, Element tr)
  {
    // Rows without an order number are ignored; otherwise the number is put back in the input and
    // the lookup runs again.
    string tradeNo = tr.Field("order_no").Text;
    if(String.IsNullOrEmpty(tradeNo))
    {
      return;
    }
    Q("#edt_trade_no").SetValue(tradeNo);
    OnClickConfirm();
  }

  void ErrorListHandle(Window self, string btnId)
  {
    // Does nothing when no row is selected; the single button's id is not checked.
    Element tr = self.Q("#error_list").SelectedRow();
    if (tr == null) return;
    string tradeNo = tr.Field("order_no").Text;
    Q("#edt_trade_no").SetValue(tradeNo);
    OnClickConfirm();
  }


  void HideErrorList()
  {
    if (errorWin != null)
    {
      errorWin.Hide();
    }
  }

  [Click("#btn_confirm")]
  void OnClickConfirm()
  {
    // The pick detail list and its page counters are cleared on every confirm, in either mode.
    Element pick_list = Q("#pick_order_detail_list");
    if (pick_list != null)
    {
      Q("#pick_order_detail_list").ListViewClear();
      Q("#total_detail_count").SetText(0);
      Q("#total_detail_page").SetText(0);
      Q("#current_detail_page").SetText(0);
      Q("#selected_detail_count").SetText(0);
    }

    Element edtTrade = Q("#edt_trade_no");
    string trade_no = edtTrade.StringValue.Trim();
    if (trade_no == String.Empty)
    {
      ShowMsg("请输入物流单号或出库单号",true);
      return;
    }
    Q("#txt_tradeerror").SetValue(String.Empty);
    // The input is cleared before the lookup, so a failed lookup still leaves it empty for the
    // next scan.
    edtTrade.SetValue(String.Empty);

    tradeInfoElement.ForEach((Element e) => { e.SetValue(String.Empty); }, "[field]");

    if (reuseLogisticsNo)
    {
      IList errorList = (IList)DB.Call("wms.stockout.Sales.checkPrintStockoutList", trade_no);
      if (ShowErrorList(this, errorList))
      {
        return;
      }
    }

    try
    {
      // Any failure here, including a missing key in the result, is caught below: the text is
      // shown and all ids are reset.
      IDictionary<String, Object> ret= (IDictionary<String, Object>)DB.Call("wms.stockout.Sales.getTrade", trade_no, ScanOperation.FREE);
      // Pick mode with a wave number binds that wave's details page by page and returns without
      // storing any ids, so printing uses the selected rows.
      if(reprintPick && ret["pick_list_no"]!=null && !String.Empty.Equals(ret["pick_list_no"].ToString()) ) {
        string key = ret["pick_list_no"].ToString();
        Q("#pick_order_detail_list").DbPageBind("wms.stockout.Sales.getPickOrderDetailByPickNo", key);
        return;

      } else if (reprintPick) {
        if (ret["pick_list_no"] == null || String.Empty.Equals(ret["pick_list_no"].ToString())) {
          ShowMsg("波次不存在", true);
          return;
        } 

      }
      // The result is processed by Utils.Fuzzy before binding, and the fuzzy attribute is then
      // cleared on the address and receiver fields.
      Utils.Fuzzy(ret);
      this.tradeInfoElement.Bind(ret);
      Q("#edt_adrr").SetAttr("fuzzy", String.Empty);
      Q("#edt_sendto").SetAttr("fuzzy", String.Empty);
      stockoutId = ret["stockout_id"].ToInteger();
      logisticsId= ret["logistics_id"].ToInteger();
      logisticsOrderRecId = ret["logistics_order_rec_id"].ToInteger();
      isMulti= ret["is_multi"].ToBool();
      if(isMulti)
      {
        Q("#multi").SetValue("多物流");
      }
      else
      {
        Q("#multi").SetValue(String.Empty);
      }
    }
    catch (Exception e)
    {
      ShowMsg(e.ToString(), true);
      reset();
      return;
    }

    // Both switches on print both documents in one call; otherwise only the enabled one is
    // printed.
    if (autoPrintLogistics && autoPrintSendBill)
    {
      PrintLogisticsAndSendBill();
      return;
    }
    if (autoPrintLogistics)
    {
      OnClickPrintLogistics();
      return;
    }
    if (autoPrintSendBill)
    {
      OnClickPrintSendBill();
      return;
    }
  }

  [Click("#btn_print_logistics")]
  void OnClickPrintLogistics()
  {
    if(reprintPick) {      
      BatchPrint(true);
      return;
    
    }
    if (stockoutId == 0)
    {
      Alert("请扫描订单");
      reset();
      return;
    }
    // Multi-logistics trades print only the stored logisticsOrderRecId record, synchronously and
    // through the multi-logistics settings dialog.
    if(isMulti)
    {
      OnPrintMultiLogistics();
    }
    else
    {
      PrintLogistics();
    }
  }

  [Click("#btn_print_sendbill")]
  void OnClickPrintSendBill()
  {
    if(reprintPick) {
      BatchPrint(false);
      return;

    }
    if (stockoutId == 0)
    {
      Alert("请扫描订单");
      reset();
      return;
    }
    PrintSendBill();
  }

  [Click("#btn_setting")]
  void OnClickSetting()
  {
    StockoutSalesPostPrintSettingParams param = new StockoutSalesPostPrintSettingParams();
    param.sendbill = "sales_reprint";
    this.DoModal<StockoutSalesPostPrintSettingWindow, StockoutSalesPostPrintSettingParams>(null, param);
    // Discards state held in the shared context once the settings dialog closes.
    printContext.Clear();//重置
  }

  void PrintLogisticsAndSendBill()
  {
    if (stockoutId == 0)
    {
      Alert("请扫描订单");
      reset();
      return;
    }
    Window.SetTimeout(() => {
      lock (BatchPrintUtils.lockProtect) 
      {
        // Differs from the call in PrintLogistics only in the seventh argument, false here and
        // true there; reset runs even when an error is returned.
        string err= BatchPrintUtils.PrintOrders(this, printContext, false, 2, new BatchPrintUtils.SingleStockoutAdapter(stockoutId, logisticsId), null, false, true, String.Empty, 0, 0, false, 0);
        if (err != null)
        {
          ShowMsg(err, false);
        }
        reset(); 
      }
    }, 1);
  }

  void PrintLogistics()
  {
    Window.SetTimeout(() => {
      lock (BatchPrintUtils.lockProtect) 
      {
        string err =BatchPrintUtils.PrintOrders(this, printContext,  false, 2, new BatchPrintUtils.SingleStockoutAdapter(stockoutId, logisticsId), null, true, true, String.Empty, 0, 0, false, 0);
        if (err != null)
        {
          ShowMsg(err, false);
        }
        reset();
      }
    }, 1);

  }

  void PrintSendBill()
  {
    Window.SetTimeout(() => {
      lock (BatchPrintUtils.lockProtect) 
      {
        string err= BatchPrintUtils.PrintSendBill(printContext, 2, new BatchPrintUtils.SingleStockoutAdapter(stockoutId, logisticsId), true, 0);
        if (err != null)
        {
          ShowMsg(err, false);
        }
        reset();
      }
    }, 1);
  }


  void BatchPrint(bool isPrintLogistics)
  {
    // Groups the selected rows by logistics id, e.g. rows (s1,L5), (s2,L5), (s3,L7) give
    // {5:[s1,s2], 7:[s3]} and a flat list [s1,s2,s3].
    Dictionary<int/*logistics_id*/, List<int>/*stockout_id*/> logistics2StockoutMap = new Dictionary<int, List<int>>();
    List<Element> checked_rows = Q("#pick_order_detail_list").SelectedRows();

    if (checked_rows.Count == 0)
    {
        ShowMsg("未选中单据", false);
    }
    else
    {
        Q("#txt_tradeerror").SetValue(string.Empty);
    }
    List<Int32>  selectedStockoutIdList = new List<Int32>();
    foreach (Element row in checked_rows)
    {   
        // Missing row data reads as 0.
        int stockoutId = row.GetData("stockout_id", 0).ToInteger();
        int logisticsId = row.GetData("logistics_id", 0).ToInteger();
        List<int> stockoutIdList;
        if (!logistics2StockoutMap.ContainsKey(logisticsId))
        {
          stockoutIdList = new List<int>();
          logistics2StockoutMap.Add(logisticsId, stockoutIdList);
        }
        else
        {
          stockoutIdList = logistics2StockoutMap[logisticsId];
        }
        stockoutIdList.Add(stockoutId);
        selectedStockoutIdList.Add(stockoutId);
    }
    Window.SetTimeout(() =>
    {
        lock (BatchPrintUtils.lockProtect)
        {
          if (isPrintLogistics)
          {
            // Logistics labels go out in one call with the whole map and the flat list of selected
            // ids.
            string err = BatchPrintUtils.PrintAllLogisticSendbills(this, printContext, false, 2, logistics2StockoutMap, selectedStockoutIdList, null, true,null, true, String.Empty, 0, null, 0, null);
            if (err != null)
            {
              Alert(err, false);
              return;
            }
          }
          else
          {

            // Send bills are printed one call per logistics group; the first error alerts and
            // skips the remaining groups.
            foreach (KeyValuePair<int/*logistics_id*/, List<int>/*stockout_id*/> logistics2OrderIdListEntry in logistics2StockoutMap)
            {
              int logisticsIdValue = logistics2OrderIdListEntry.Key;
              List<int> stockoutIdList = logistics2OrderIdListEntry.Value;
              string err =BatchPrintUtils.PrintSendBill(printContext,  2, new BatchPrintUtils.SomeStockoutAdapter(stockoutIdList, logisticsIdValue), true, 0);
              if (err != null)
              {
                Alert(err, false);
                return;
              }
            }
          }
        }
    }, 1);
  }

  void ShowMsg(string msg,bool error)
  {
    // Errors show in red and other messages in blue; the message box opens only for errors.
    Q("#txt_tradeerror").SetValue(msg).SetStyleAttr("color", error ? "red" : "blue");
    if (enableAudio && audio != null)
    {
      audio.Play(error ? "f" : "s");
    }
    if (enableMsgbox && error)
    {
      Alert(msg);
    }
  }

  void OnPrintMultiLogistics()
  {
    List<int> checked_id_list = new List<int>();
    checked_id_list.Add(logisticsOrderRecId);
    if (checked_id_list.Count == 0)
    {
      Alert("请选择要打印的物流单");
      reset();
      return;
    }
    bool isCancel = false;
    // Asks the user to confirm before printing a record that is already marked as printed;
    // declining resets.
    bool is_printed = (bool)DB.Call("wms.stockout.Sales.isPrintedLogisticsOrder", checked_id_list);
    if (is_printed)
    {
      bool ret=Confirm("存在已经打印的物流单，是否重复打印？");
      if(!ret)
      {
        isCancel=true;
      }
    }
    if (isCancel)
    {
      reset();
      return;
    }
    // A null result means the dialog was cancelled.
    PrintOrderCfg setting = StockSalesPrintSettingWindow.Get(this, 2/*reprint*/, logisticsId , true, false, false);
    if (setting == null)
    {
      reset();
      return;
    }
    // Fetches print data for the given ids using the template's field mask; both preview and print
    // use it.
    Func<dynamic/*template*/, List<Int32>/*orderIds*/,dynamic/*ext*/, List<PrintData>> getPrintData = (template, orderIds, ext) =>
    {
        int fieldsMask = SalesPrintTemplateCache.GetFieldsMask(template);
        return PrintHelper.ListMapToPrintData(
          (IList)DB.Call("wms.stockout.Sales.getLogisticsPrintData", orderIds, fieldsMask,false, 0),
          null
        );
    };
    switch (setting.Action)
    {
            case "preview":
      {
        // Only local templates can be previewed; others raise an AlertException.
        if (setting.TemplateType != PrintTemplateType.LOCAL)
        {
          throw new AlertException("第三方打印暂不支持预览");
        }
        if (DoModal<PrintPreviewWindow, PrintPreviewParams>(null, new PrintPreviewParams
        {
          TemplateId = setting.TemplateId.ToInteger(),
          Orders = checked_id_list,
          More = true,
          PrepareTemplate = templates.PrepareTemplate,
          GetPrintData = getPrintData
        }) != IDOK)
        {
          break;
        }
        // An accepted preview falls through to actual printing; any other result skips printing.
        goto case "print";
      }
      case "print":
      {


          
          dynamic template = templates.Get(setting.TemplateType, setting.TemplateId, setting.PrinterName);
          List<PrintData> printDataList = getPrintData(template, checked_id_list,null);
          
          foreach (PrintData printData in printDataList)
          {
            // One print job per data item, one copy each.
            BatchPrintUtils.SimplePrint(setting.PrinterName, template, "打印物流单",printData,1);
          }
          try
          {
            // Marking is retried once on failure; a second exception propagates and skips the
            // completion alert.
            DB.Exec("wms.stockout.Sales.markLogisticsPrinted", checked_id_list);
          }
          catch
          {
            DB.Exec("wms.stockout.Sales.markLogisticsPrinted", checked_id_list);
          }
          Alert("打印完成");
          break;
      }
    }

  }
}

}
