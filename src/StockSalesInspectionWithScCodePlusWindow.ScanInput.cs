/*
 * Handles the scan box of a stock-out inspection window and prints labels through BarTender. The
 * current step is held in controlList: 1 is the picker, 2 the order number, 3 goods or an SC
 * unique code, 4 a serial number, 5 a pick order or cart, and 6 a sorting wall. OnBtnInputScanNo
 * sends each trimmed scan to the handler for that step. ShowErrorMsg reports each error and can
 * move the step back. Shared fields such as stockoutId, wallId and theSpecId link the handlers. A
 * goods scan has to set theSpecId before a wall can be scanned, and choosing a wall looks up its
 * matching orders.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Media;
using System.Linq;
using System.Xml.Serialization;
using System.Reflection.Emit;
using System.Dynamic;
using System.Security;
using Microsoft.CSharp;
using Microsoft.CSharp.RuntimeBinder;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
	internal partial class StockSalesInspectionWithScCodePlusWindow : BaseWindow<object>
	{
//  旺店通PLus打印唯一码用BarTender3.0
		private void OnBarTenderPrint(Element goodsList, bool isAutoPrint, string selectedPrinter, int selectedPrintTemplate)
		{
			// BarTender is obtained through a dynamic automation object, and a null result is
			// reported as BarTender not being open.
			dynamic bar = CommonUtil.DynamicScriptObject.GetObject("BarTender.Application");
			if (bar == null)
			{
	            // This nested ternary picks the step to return to. With pick-list inspection it is
	            // 5 when no pick order is loaded and 3 otherwise. Without it, it is 3 when SC
	            // codes are used and 2 otherwise.
	            ShowErrorMsg("请打开BarTender条码打印软件！", false, examineByPicklist ? lastPickOrderId == 0 ? 5 : 3 : useScCode ? 3 : 2);
				return;
			}
			dynamic formats;
			dynamic printFormat;
			try
			{
				// All template setup shares one try block, so any failure here returns before
				// anything is printed. UseDatabase is turned off so the label takes the named
				// substrings set below.
				formats = bar.Formats;
				printFormat = formats.GetFormat(selectedPrintTemplate);
				dynamic printSetup = printFormat.PrintSetup;
				printSetup.Printer = selectedPrinter;
				printFormat.UseDatabase = false;
			}
			catch (Exception)//模板不能正常使用
			{
	            ShowErrorMsg("BarTender调用失败！", false, examineByPicklist ? lastPickOrderId == 0 ? 5 : 3 : useScCode ? 3 : 2);
				return;
			}
            //获得表头数据
            Element tableTh = goodsList.Child(0);
            // Header cell i names the label substring that is filled from cell i of each row, so
            // header and rows must share the same column order. An extra row cell throws inside
            // the try below and is skipped.
            List<string> labelNameList = new List<string>();
            for (int i = 0; i < tableTh.ChildrenCount; i++)
            {
	            var labelName = tableTh.Child(i).Text;
	            labelNameList.Add(labelName);
            }
            // The loop starts at 1 because child 0 is the header row.
            for (int i = 1; i < goodsList.ChildrenCount; i++)
            {
                Element row = goodsList.Child(i);
	            // On auto print with autoPrintTags on, a row is skipped when its wms_process_mask
	            // has the NO_AUTO_PRINT_TAG bit set.
	            if (isAutoPrint && autoPrintTags && (row.GetData("wms_process_mask", 0) & NO_AUTO_PRINT_TAG) != 0)
		            continue;
	            // The num field is the copy count, so rows with zero or a negative count print
	            // nothing.
	            int printCount = row.Field("num").Value.ToInteger();
	            if (printCount < 1)
		            continue;
                for (var j = 0; j < row.ChildrenCount; j++)
                {
	                string rowDataValue = row.Child(j).Text;
					try
					{
		                printFormat.SetNamedSubStringValue(labelNameList[j], rowDataValue);
					}
					catch (Exception)
					{
	                    //括展属性会引发异常，这里只管打印不管括展数据
					}
                }
	            // 添加类目属性值的json
	            ControlUtils.AddCateJson(row, printFormat, "cat_json", "类目", "类目属性值");
				try
				{
					// Each row prints once with identical copies set to num, so num 3 gives three
					// labels. The first print failure stops the remaining rows.
					printFormat.IdenticalCopiesOfLabel = printCount;
					//打印出库唯一码的标签
					printFormat.PrintOut(0, 0);
				}
				catch (Exception)
				{
	                ShowErrorMsg("BarTender调用失败！", false, examineByPicklist ? lastPickOrderId == 0 ? 5 : 3 : useScCode ? 3 : 2);
	                break;
				}
 
            }
        }
		/**************************单,扫描拣货校验相关处理***************************/
		/// <summary>
		/// 编辑框输入或者扫描拣货工号完成之后。
		/// 1.校验拣货工号，工号校验通过之后显示拣货员。
		/// 2.提示单品
		/// </summary>
		private bool ScanPicker(string pickerNo)
		{
			//异常情况，聚焦的编辑框为空，报错提示
			if (string.IsNullOrEmpty(pickerNo))
			{
	            // An empty scan resets the step to 1, so the picker has to be scanned again.
	            ShowErrorMsg("拣货员不能为空", false, 1);
				return false;
			}
			//工号校验，如果扫描不存在返回false，报错提示
			var picker = LorreZo.Model.EmployeeModel.GetEmployee(pickerNo, LorreZo.Model.EmployeeRole.PICKER);
			// The lookup is restricted to the picker role. On success the id and employee number
			// are kept in fields and shown in the picker controls.
			if (picker != null)
			{
				pickerId = picker.Id;
				pickerEmployeeNo = picker.NO;
				Q("#picker_list").SetValue(picker.Id);
				Q("#edt_user_no_picker").SetValue("工号:" + picker.NO);
			}
			else
			{
	            ShowErrorMsg("工号不存在或不是拣货员", false, 1);
				return false;
			}
			//提示文字置空
			Q("#error_tip").SetValue(string.Empty);
			return true;
		}
		/**************************单品验货唯一码发声提示***************************/
		// 显示错误消息
		// isSucceed是否成功
		// isRegPickError 是否登记拣货出错 #spec_no_tip
		private void ShowErrorMsg(string msg, bool isSucceed = false, int type = 0, bool isAlert = true, bool isRegPickError = false,
		                          bool playTTS = false, string ttsMsg = "")
		{
			// On success the step is set to type even when type is 0. On failure it changes only
			// when type is greater than 0.
			var errorTip = Q("#error_tip");
			errorTip.SetValue(msg);
			if (isSucceed)
			{
				errorTip.SetStyleAttr("color", "blue");
				controlList.SetValue(type);
			}
			else
			{
				errorTip.SetStyleAttr("color", "red");
				// The beep plays only when no TTS is requested, so the two sounds never overlap.
				if ((openVoicePrompt) && (audio != null) && (!playTTS))
				{
					audio.Play("f");
				}
				// isExamAlert suppresses popups. A pick-registration error is shown in
				// #spec_no_tip for 1500 ms instead of in a modal alert.
				if (isAlert && (!isExamAlert)) {
					if (isRegPickError) {
                        Q("#spec_no_tip > div").SetValue(msg);
						Q("#spec_no_tip").SetAttr("show", string.Empty);
						Window.SetTimeout(delegate {
							Q("#spec_no_tip").RemoveAttr("show");
						}, 1500, false);
					} else {
						Alert(msg, false, "旺店通ERP旗舰版");
					}
				}
				if (playTTS) {
					// An empty ttsMsg falls back to the message that is displayed.
					if (ttsMsg == string.Empty) {
						ttsMsg=msg;
					}
					playVoice(ttsMsg);
				}
				if (type > 0)
					controlList.SetValue(type);
			}
		}
		/// <summary>
		/// 1.拣货员输入按钮的点击事件
		/// 2.拣货号输入按钮的点击事件
		/// </summary>
		[Click("#btn_input_scan_no")]
		private void OnBtnInputScanNo()
		{
			var scanNoEdit = Q("#edt_scan_no");
			var scanNo = scanNoEdit.StringValue.Trim();
			// With remote picking on, preset command codes switch the step or trigger an action
			// instead of being read as data. Each one returns early and skips the focus handling
			// at the end.
			if (openRemotePicking) {
                if (scanNo == pickerRemoteNo) {
					if (examineRegPicker) {
	                    controlList.SetValue(1);
						scanNoEdit.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
						return;
					} else {
						scanNoEdit.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
						return;
					}
                }
                if (scanNo == tradeRemoteNo) {
                    controlList.SetValue(2);
                    scanNoEdit.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
                    return;
                }
                if (scanNo == scanRemoteNo) {
                    controlList.SetValue(3);
                    scanNoEdit.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
                    return;
                }
                if (scanNo == hangRemoteNo) {
                    scanNoEdit.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
                    OnClickHang();
                    return;
                }
                if (scanNo == pickErrorRemoteNo) {
                    scanNoEdit.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
                    OnClickPickError();
				    if (examineRegPicker) {
				        controlList.SetValue(1);
					} else {
				        controlList.SetValue(2);
					}
                    return;
                }
                // The package command code counts only when registerPackage is set, and it moves
                // focus to the barcode box.
                if (scanNo == packageIdRemoteNo && registerPackage) {
                    scanNoEdit.SetValue(string.Empty);
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                    return;
                }
			}
			// The scan is read according to the current step.
			switch (controlList.IntegerValue)
			{
                case 1:
					// Picker registration happens only when examineRegPicker is set. A valid
					// picker leads to step 2 when no order is loaded, which also clears the goods
					// list and counter, or else to step 3.
					if(examineRegPicker && ScanPicker(scanNo)) {
	                    //1.快速发货模式,需要重置关联订单，重置当前页面操作订单数据
	                    //2.普通发货模式，需要手动选择单据
	                    if (stockoutId == 0) {
		                    controlList.SetValue(2);
		                    Q("#goods_list").ListViewClear();
		                    Q("#txt_scan_goodscount").SetValue(0);
	                    } else {
		                    //可以跳转至扫描商品条码
		                    controlList.SetValue(3);
	                    }
					}
                    break;
				case 2:
					//点击扫描单号
					if (ScanTradeNo(scanNo, 2))
					{
		                //情况1 登记小包材料&实体出库&扫描小包材料 
		                //情况2 登记小包材料&实体出库&商品条码
		                //情况3 登记小包材料&快速验货&商品条码
                        if (registerPackage && scanPackagerAfterExamin) {
	                        isScanPackage = fastExamine;
                        }
                        else if (registerPackage)
                        {
	                        isScanPackage = !fastExamine;
                        }
		                // Fast examine stays on step 2 so the next order number can be scanned.
		                if (fastExamine)
		                {
						    controlList.SetValue(2);
		                }
		                else {
						    controlList.SetValue(3);
		                    Q("#error_tip").SetValue(string.Empty);
					    }
					}
					break;
				case 3:
					//点击扫描商品条码，若扫描的是商品条码
					if (stockoutId == 0 && examineByPicklist)
					{
	                    // With no order loaded, the order is first found from the goods and then
	                    // the goods are scanned.
	                    if (scanGoodsFindTrade(scanNo) && ScanGoods(scanNo))
	                    {
		                    Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
		                    //拣货单续扫拣货单，单品续扫条码
		                    controlList.SetValue(lastPickOrderId == 0 ? 5 : 3);
	                    }
					}
					//点击扫描商品条码，若扫描的是唯一码
					else if (stockoutId == 0 && useScCode)
					{
	                    // A code counts as SC only when it is 12 characters and starts with an
	                    // upper-case "SC"; the duplicate check below compares upper-cased text.
	                    bool isSCCode = scanNo.Length == 12 && scanNo.StartsWith("SC");
					    //更新Element信息
						Element stockoutListElement = Q("#stockout_list");
		                //订单Element列表
						if (stockoutListElement.ChildrenCount > 1)
						{
							orderElementList.Clear();
							for (int i = 1; i < stockoutListElement.ChildrenCount; i++)
			                {
				                orderElementList.Add(stockoutListElement.Child(i));
			                }
						}
						//货品Element列表
						Element goodsListElement = Q("#goods_list");
						if (goodsListElement.ChildrenCount > 1)
						{
							goodsElementList.Clear();
							for (int i = 1; i < goodsListElement.ChildrenCount; i++)
			                {
				                goodsElementList.Add(goodsListElement.Child(i));
			                }
						}
					    //记录当分拣墙Id
		                lastWallId = Q("#wall_list").Value.ToInteger();
		                //分拣墙Element列表
					    var list = A("#wall_list > popup > option");
						// Wall options are stored as value and text pairs.
						if (list.Count > 1)
						{
							wallElementList.Clear();
	                        foreach (Element el in list)
	                        {
		                        var optionText = el.Value;
		                        var optionValue = el.Attr("value");
		                        IDictionary<string, Object> item = new Dictionary<string, Object>();
		                        item.Add("value", optionValue);
		                        item.Add("text", optionText);
		                        wallElementList.Add(item);
	                        }
						}
	                    if (isSCCode) {
	                        //扫描唯一码且是货品条码
				            if (scanScCodeFindTrade((scanNo)) )
				            {
					            // A code already in scanScCodeList is ignored.
					            if (!scanScCodeList.Contains(scanNo.ToUpper()))
					            {
						            //扫描出库唯一码,scanScCodeList负责存储所有扫描的出库唯一码
						            if (ScanGoods(scanNo))
						            {
		                                Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
					                    controlList.SetValue(3);
						            }
					            }
				            }
	                    } else {
	                        //扫描货品
	                        if (wallId <= 0) {
		                        if (scanGoodsFindWall(scanNo)) {
		                            Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
	                                controlList.SetValue(6); 
		                        }
	                        } else {
				                scanGoodsFindScCodeTrade(scanNo);
	                        }  
                        }
					}
					else
					{
						// With an order loaded, or in the plain mode, a successful goods scan
						// moves on to the next order.
						if (ScanGoods(scanNo))
						{
							scanNextTrade();
						}
					}
					break;
                case 4:
					//点击保修号
					//若扫描到一个序列号，skus中显示一个，数量为1
					//若扫描的是一个箱号，skus中可能出现多个序列号，数量和序列号个数一致，序列号在skus中以当前输入序列号为条件进行搜索。
					if (ScanWeakSn(scanNo))
					{
		                scanNextTrade();
					}
					break;
                case 5:
					if (ScanPickOrderOrCart(scanNo))
					{
		                Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
						controlList.SetValue(3);
					}
					break;
                //扫描分拣墙
                case 6:
				    if (ScanWallNo(scanNo))
				    {
		                Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
					    controlList.SetValue(3);
				    }
					break;
				default:
					break;
			}
			// Focus goes to the barcode box when a package scan is expected, and to the scan box
			// otherwise.
			if (isScanPackage)
            {
				scanNoEdit.SetValue(string.Empty);
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
            }
            else {
	            Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
            }
		}
		//扫码选择分拣墙
		private bool ScanWallNo(string scanNo) {
			// The goods must be scanned first, because theSpecId is what the wall lookup matches
			// on. The error keeps step 6 and speaks the message.
			if (theSpecId <= 0) {
	            ShowErrorMsg("请先扫描货品，再扫描分拣墙!", false, 6, true, false, true);
				return false;
			}
			Element wallElement = null;
			var list = A("#wall_list > popup > option");
			// The scan is matched exactly against each option's display text, and the first match
			// wins.
			foreach (Element el in list)
			{
				string optionText =el.GetValue().ToString();
				if (optionText == scanNo) {
					wallElement = el;
					break;
				}
			}
			if (wallElement == null) {
	            ShowErrorMsg("该分拣墙上没有该货品，请换一个墙!", false,6, true, false, true);
				return false;
			}
			wallId = wallElement.Attr("value").ToInteger();
			Q("#wall_list").SetValue(wallId);
			// The selection handler is called directly, so the order lookup runs as it would for a
			// manual choice.
			OnWallListSelectChanged(null);
			return true;
		}
		private LorreZo.Model.StockGoodsBriefInfo getGoodsByBarcode(string scanNo)
		{
			LorreZo.Model.StockGoodsBriefInfo sg;
			// ignoreSpecIds holds the spec ids of rows that are still short. For example, num 2
			// with check_num 1 is included, while 2 with 2 is not. Without forbidAutoSelectGoods,
			// rows marked as not needing inspection are left out and autoSelectOneGoods is passed
			// on.
			if (!forbidAutoSelectGoods)
			{
				List<int> ignoreSpecIds = new List<int>();
				foreach (Element row in Q("#goods_list").Rows())
				{
					if ((row.Field("num").IntegerValue > row.Field("check_num").IntegerValue) &&
					    (!row.GetData("is_not_need_examine", 0).ToBool()))//“不需验货”的行不检查直接过滤掉，如果检查也会导致无法扫描序列号码串
					{
						ignoreSpecIds.Add(row.GetData("spec_id", 0));
					}
				}
				sg = StockGoodsFacade.stockoutScanNo(this, warehouseId, scanNo, ignoreSpecIds, autoSelectOneGoods);
			}
			else
			{
				List<int> ignoreSpecIds = new List<int>();
				foreach (Element row in Q("#goods_list").Rows())
				{
					if (row.Field("num").IntegerValue > row.Field("check_num").IntegerValue)
					{
						ignoreSpecIds.Add(row.GetData("spec_id", 0));
					}
				}
				sg = StockGoodsFacade.stockoutScanNo(this, warehouseId, scanNo, ignoreSpecIds);
			}
			if (sg == null)
            {
				// A miss raises AlertException, so callers only ever receive a goods result.
				throw new AlertException("条码不存在!");
			}
			return sg;
		}	
		[SelectChanged("#wall_list")]
		private void OnWallListSelectChanged(Element e)
		{
			int currentWallId = Q("#wall_list").IntegerValue;
			wallId = currentWallId;
			// The lookup runs only when both a wall and a scanned spec are set.
			if (wallId > 0 && theSpecId > 0)
			{
				//查找符合条件的出库单
				int orderCount = findScCodeTradeByWallAndSpecId(wallId , theSpecId);
				// With no matching orders, the dropdown stays enabled and the step is unchanged.
				if(orderCount <= 0) {
					return ;
				}
				// Once a match is found, the wall dropdown is locked and the step moves to goods
				// scanning.
				Q("#wall_list").SetAttr("disabled", string.Empty);
				Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
				controlList.SetValue(3);
				// With a single match, the list must show exactly one row and one id, and that
				// order is then scanned in mode 3. With several matches the user picks one.
				if (orderCount == 1) {
					//检查结果,目前只有一张订单,直接扫描该订单
					if (Q("#stockout_list").RowCount() != 1 ||  scCodeOrderIdList.Count != 1) {
			            ShowErrorMsg("单据加载有误，请关闭页面重试!", false, 3, true, false, true);
						return;
					}
					stockoutId = scCodeOrderIdList[0];
					var tradeNo = A("#stockout_list>tr:not(.header)")[0].Attr("stockout_no");
					//扫描单号 操作同扫描单号转移下一单
					ScanTradeNo(tradeNo, 3);  
				} else {
					return ; 
				}
			}
		}
	}
}
