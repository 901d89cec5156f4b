/*
 * Edits the warehouse process options of one or more goods specs through a multi-select that is
 * loaded from and saved to the database. The passed ids drive both the load and the save. The
 * goods type decides which options are disabled and which tip text shows beneath the select. The
 * tip logic runs on load and again on every selection change. Saving sums the selected option
 * values into one integer and closes the dialog with result 1.
 */
namespace LorreZo.Control
{
    using CommonUtil;
    using Htmlayout;
    using System.Collections;
    using System.Collections.Generic;
    using LorreZo.Model;

    [Window(Title="仓库流程", View="common/goods_spec_wms_process_set.html", Width=0x3e8, Height=150)]
    internal class GoodsSpecWmsProcessSetWindow : BaseWindow<GoodsSpecWmsProcessSetParams>
    {
        private string virtualGoodsTips = "虚拟货品的仓库流程会自动勾选“无需验货”、“无需拣货”、“不计结构”";
        private string salesGoodsTips = "销售货品请谨慎开启“不计结构”";

        protected override void OnLoad()
        {
            // With no ids the select stays empty and no tip logic runs; saving then only shows an
            // alert.
            if (base.args.ids != null)
            {
                Q("#mnu_goodsspec_wms_process_set").SetValue(DB.Call("goods.GoodsSpec.getWMSProcess", base.args.ids) as string, true);
                if (this.args.goodsType == 5)
                {
                    // For goodsType 5, the options with values 2, 16 and 128 are disabled so the
                    // user cannot toggle them, and the virtual-goods tip is shown without looking
                    // at the selection.
                    base.ForEach(element => element.SetState(ElementState.STATE_DISABLED, 0, true), "#mnu_goodsspec_wms_process_set option[value='2'],#mnu_goodsspec_wms_process_set option[value='16'],#mnu_goodsspec_wms_process_set option[value='128']");
                    Q("#goods_tips").SetText(this.virtualGoodsTips, true).SetStyleAttr("display", "block", true);
                    // Also hides the select's second and third buttons. Nothing on this path shows
                    // them again.
                    this.hiddenWmsProcessMaskBtn(Q("#mnu_goodsspec_wms_process_set"));
                }
                else if (this.args.goodsType == 1)
                {
                    if (Q("#mnu_goodsspec_wms_process_set").Value != null)
                    {
                        // Value is cast to int[], so the select must return an integer array
                        // whenever it is not null.
                        List<int> selectedValues = new List<int>((int[]) Q("#mnu_goodsspec_wms_process_set").Value);
                        bool hasCautionBit = false;
                        foreach (int processValue in selectedValues)
                        {
                            // The assignment inside the test sets hasCautionBit to whether the
                            // current value has bit 0x80 set, and the loop stops at the first
                            // value that does. For example, {2, 16} leaves it false, while {2,
                            // 128} sets it true on 128. An empty list leaves it false.
                            if ((hasCautionBit = (0x80 & processValue) != 0) == true)
                            {
                                break;
                            }
                        }
                        if (hasCautionBit)
                        {
                            Q("#goods_tips").SetText(this.salesGoodsTips, true).SetStyleAttr("display", "block", true);
                        }
                        else
                        {
                            Q("#goods_tips").SetStyleAttr("display", "none", true);
                        }
                    }
                    else
                    {
                        Q("#goods_tips").SetStyleAttr("display", "none", true);
                    }
                }
                else
                {
                    Q("#goods_tips").SetStyleAttr("display", "none", true);
                }
            }
        }

        /// <summary>
        /// Disables and hides the second and third buttons in the element's div rather than
        /// removing them, so the markup stays in place.
        /// </summary>
        private void hiddenWmsProcessMaskBtn(Element element)
        {
            Element secondBtn = element.Q("div button:nth-child(2)");
            secondBtn.SetAttr("disabled", "disabled", true);
            secondBtn.SetStyleAttr("display", "none", true);
            Element thirdBtn = element.Q("div button:nth-child(3)");
            thirdBtn.SetAttr("disabled", "disabled", true);
            thirdBtn.SetStyleAttr("display", "none", true);
        }

        private void showWmsProcessMaskBtn(Element element)
        {
            Element secondBtn = element.Q("div button:nth-child(2)");
            secondBtn.RemoveAttr("disabled", true);
            secondBtn.SetStyleAttr("display", "block", true);
            Element thirdBtn = element.Q("div button:nth-child(3)");
            thirdBtn.RemoveAttr("disabled", true);
            thirdBtn.SetStyleAttr("display", "block", true);
        }

        /// <summary>
        /// Repeats the tip decision from OnLoad whenever the selection changes. The options
        /// disabled and the buttons hidden for goodsType 5 are not touched here.
        /// </summary>
        [SelectChanged("#mnu_goodsspec_wms_process_set")]
        private void OnChgWmsProcessMask(Element e)
        {
            if (this.args.goodsType == 1)
            {
                if (Q("#mnu_goodsspec_wms_process_set").Value != null)
                {
                    List<int> selectedValues = new List<int>((int[]) Q("#mnu_goodsspec_wms_process_set").Value);
                    bool hasCautionBit = false;
                    foreach (int processValue in selectedValues)
                    {
                        if ((hasCautionBit = (0x80 & processValue) != 0) == true)
                        {
                            break;
                        }
                    }
                    if (hasCautionBit)
                    {
                        Q("#goods_tips").SetText(this.salesGoodsTips, true).SetStyleAttr("display", "block", true);
                    }
                    else
                    {
                        Q("#goods_tips").SetStyleAttr("display", "none", true);
                    }
                }
                else
                {
                    Q("#goods_tips").SetStyleAttr("display", "none", true);
                }
            }
            else if (this.args.goodsType == 5)
            {
                Q("#goods_tips").SetText(this.virtualGoodsTips, true).SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#goods_tips").SetStyleAttr("display", "none", true);
            }
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            List<int> ids = base.args.ids;
            if (ids == null)
            {
                base.Alert("没有选择单品", false, "星海ERP旗舰版");
            }
            else
            {
                // GetValue may return null when nothing is selected; the loop is then skipped and
                // 0 is saved.
                IList selectedValues = (IList) Q("#mnu_goodsspec_wms_process_set").GetValue();
                int wmsProcess = 0;
                if (selectedValues != null)
                {
                    foreach (int processValue in selectedValues)
                    {
                        // Values are added together. For example, selecting 2, 16 and 128 stores
                        // 146.
                        wmsProcess += processValue;
                    }
                }
                DB.Call("goods.GoodsSpec.modifyWmsProcess", ids, wmsProcess);
                // Closes the dialog with result 1 after the save call.
                base.EndDialog(1);
            }
        }
    }
}
