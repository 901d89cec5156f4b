/*
 * Shows a dialog that copies logistics match strategies from one source warehouse or shop to a set
 * of target ones. OnLoad reads the match mode from config and labels the page: mode 1 shows
 * warehouse titles and any other mode shows shop titles. The click handler reads the source and
 * target lists for that mode, rejects a target set that contains the source, and asks the user to
 * confirm the overwrite. It then passes the mode, source ID and target IDs to one database call
 * and closes with 1 on success.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "物流匹配复制", View = "setting/logistics/logistics_copy.html", Style = Style.WS_CAPTION | Style.WS_BORDER, Width = 450, Height = 300)]
    class LogisticsMatchCopy : BaseWindow<Boolean>
    {
        /// <summary>
        /// Match mode read once at load. 1 selects the warehouse lists and 2 selects the shop lists
        /// in the click handler.
        /// </summary>
        int curMatchMode;
        protected override void OnLoad()
        {
            curMatchMode = DB.Cfg.Get("logistics_match_mode", 0);
            // Exposes the mode to the view through the header's type attribute.
            Q("#header").SetAttr("type", curMatchMode);
            String opViewName = curMatchMode == 1 ? "仓库:" : "店铺:";
            Q("#original_title").SetText("从原始" + opViewName);
            Q("#target_title").SetText("复制到" + opViewName);

        }

        [Click("#btn_logistics_copy")]
        void OnClickLogisticsCopy(Element e)
        {

            int originalID = 0;
            List<int> toIDs = null;
            String typeName = curMatchMode == 1 ? "仓库" : "店铺";
            if (curMatchMode == 1)
            {    
               originalID = Q("#warehouse_list").IntegerValue;

               if (Q("#warehouse_list_get").Value != null)
               {
                   // The multi-select value is cast to int[] and copied into a list. A null value
                   // means nothing was picked, which triggers the alert below.
                   toIDs = new List<int>((int[])Q("#warehouse_list_get").Value);
               }
               else
               {
                   Alert("至少要选择一个" + typeName);
                   return;
               }
            }
            else if(curMatchMode == 2)
            {

                originalID = Q("#shop_list").IntegerValue;

                if (Q("#shop_list_get").Value != null)
                {
                    toIDs = new List<int>((int[])Q("#shop_list_get").Value);
                }
                else
                {
                    Alert("至少要选择一个" + typeName);
                    return;
                }
            }
           
            // Copying a source onto itself is refused before any confirmation is asked.
            if (toIDs.Contains(originalID))
            {
                Alert("目标" + typeName + "中包含了原" + typeName);
                return;
            }

            if (!Confirm("此操作将会覆盖掉目标" + typeName + "所有策略\n是否继续复制"))
            {
                return;
            }

            try
            {
              // If the call throws, the exception is shown and the dialog stays open, so the user
              // can retry.
              DB.Call("setting.strategy.LogisticsMatch.matchCopy", curMatchMode, originalID, toIDs);
            }
            catch (Exception ex)
            {
                ShowException(ex);
                return;
            }

            Alert("复制匹配策略成功");

            // Closing with 1 reports success to the caller. Every earlier return leaves the dialog
            // open.
            EndDialog(1);
        }
    }
}
