/*
 * Copies logistics fee settings from one source warehouse or shop to several targets, chosen by
 * the global logistics_match_mode setting (1 = warehouses, 2 = shops). OnLoad reads the mode once
 * into curMatchMode and relabels the view to match it. The copy handler then reads the matching
 * lists, validates them and asks for confirmation. It calls the feeCopy procedure once per target
 * and closes the dialog with 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using LorreZo.Control;

namespace LorreZo.Control
{
    [Window(Title = "物流资费复制", View = "setting/logistics/logistics_copy.html",
        Width = 450, Height = 300,
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_VISIBLE)]
    class LogisticsFeeCopy : BaseWindow<bool>
    {
        private int curMatchMode;

        protected override void OnLoad()
        {
            curMatchMode = DB.Cfg.Get("logistics_match_mode", 0);
            Q("#header").SetAttr("type", curMatchMode);

            // Any mode other than 1 is labelled as shop, but the copy handler reads lists only for
            // modes 1 and 2.
            string typeText = (curMatchMode == 1) ? "仓库:" : "店铺:";

            Q("#original_title").SetText("从原始" + typeText);
            Q("#target_title").SetText("复制到" + typeText);


        }

        /// <summary>
        /// 点击复制按钮
        /// </summary>
        /// <param name="e"></param>
        [Click("#btn_logistics_copy")]
        private void OnClickLogisticsCopy(Element e)
        {
            int fromId = 0;
            List<int> targetIds = null;

            string type = (curMatchMode == 1) ? "仓库" : "店铺";

            if (curMatchMode == 1)
            {
                fromId = Q("#warehouse_list").IntegerValue;
                // A null Value is treated as no target chosen and alerts; otherwise it is cast to
                // an int array of ids.
                if (Q("#warehouse_list_get").Value != null)
                {

                    targetIds = new List<int>((int[])Q("#warehouse_list_get").Value);
                }
                else
                {
                    Alert("至少要选择一个" + type);
                    return;
                }
            }
            else if (curMatchMode == 2)
            {
                fromId = Q("#shop_list").IntegerValue;
                if (Q("#shop_list_get").Value != null)
                {
                    targetIds = new List<int>((int[])Q("#shop_list_get").Value);
                }
                else
                {
                    Alert("至少要选择一个" + type);
                    return;
                }
            }

            // A source listed among its own targets is refused before anything is written.
            if (targetIds.Contains(fromId))
            {
                Alert("目标" + type + "中包含了原" + type);
                return;
            }

            if (!Confirm("此操作将会覆盖掉目标" + type + "所有资费\n是否继续复制"))
            {
                return;
            }

            //分销判断
            int openFxSetting = DB.Cfg.Get("sys_open_fenxiao_module", 0);
            // An extra confirmation is needed when the distribution module is on and fees are
            // matched per warehouse or shop. The pattern must also be 2, or a target must be the
            // configured supply warehouse; e.g. targets [3,5] with supply warehouse 5 trigger it.
            if (openFxSetting > 0)
            {
                int logisticsMatchMode = DB.Cfg.Get("logistics_match_mode", 0);

                if (logisticsMatchMode > 0)
                {

                    //获取授权方式
                    int logisticsMode = DB.Cfg.Get("fx_logistics_pattern_id", 0);

                    //获取供货仓库id,用来对比
                    int fxDefault = DB.Cfg.Get("fx_logistics_source_warehouse_id", 0);



                    //自己配置模式
                    if (logisticsMode == 2 || targetIds.Contains(fxDefault))
                    {
                        if (!Confirm("此操作将会清除掉目标" + type + "所有分销物流资费\n是否继续复制"))
                        {
                            return;
                        }

                    }

                }

            }


            try
            {

                // Each target gets its own feeCopy call with a one-element list. An exception
                // stops the loop at that target and is shown, and the dialog stays open without
                // EndDialog.
                for (int index = 0; index < targetIds.Count; index++)
                {
                    List<int> targetIdList = new List<int>();
                    targetIdList.Add(targetIds[index]);

                    DB.Call("setting.strategy.LogisticsFee.feeCopy", curMatchMode, fromId, targetIdList);
                }

            }
            catch (Exception exc)
            {
                ShowException(exc);
                return;
            }

            Alert("复制物流资费成功");
            EndDialog(1);
        }
    }
}
