/*
 * Keeps a short, most-recent-first list of receipt accounts in local config under a key chosen by
 * the caller, joined with "&&", and fills the beneficiary_account combobox popup from that list.
 * RechargeEditWindow is abstract, so subclasses decide which key to use and when to load or save.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;
using LorreZo.Service;
using System;
using System.Linq;
using System.Xml.Serialization;
using fastJSON;

namespace LorreZo
{
    /// <summary>
    /// Argument type of RechargeEditWindow through BaseWindow&lt;RechargeInfo&gt;.
    /// </summary>
    class RechargeInfo
    {
        public int recId;

        public string fxNickNo;

        public string providerNickNo;
    }

    abstract class RechargeEditWindow : BaseWindow<RechargeInfo>
    {
        protected RechargeEditWindow()
        {
        }

        /// <summary>
        /// 将缓存的数据显示在combobox上
        /// </summary>
        /// <param name="key">缓存数据的key</param>
        protected void OnFocusReceiptAccount(string key)
        {
            var popup = this.Q("[field='beneficiary_account'] > popup > optgroup");
            popup.Clear();

            // A missing key leaves the popup empty, because it was already cleared above;
            // RemoveEmptyEntries also drops blanks from stray "&&" pairs.
            var value = LDB.Cfg.Get(key);

            if (value == null)
            {
                return;
            }

            string[] textArray = value.Split(new string[] { "&&" }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < textArray.Length; i++)
            {
                var element = new Element("option").SetText(textArray[i]);
                popup.Append(element);
                popup.Update();
            }
        }

        /// <summary>
        /// 保存收款账户到本地缓存
        /// </summary>
        /// <param name="account">收款账户</param>
        /// <param name="key">缓存的key</param>
        protected void SaveReceiptAccountCache(string account, string key)
        {
            var config_string = LDB.Cfg.Get(key);
            string new_string = account;

            if (config_string != null)
            {
                string[] strArray = config_string.Split(new string[] { "&&" }, StringSplitOptions.RemoveEmptyEntries);

                // Keeps at most three entries: the new account first, then up to two distinct
                // older ones taken from the first three stored. Example: stored "A&&B&&C" and
                // saving "B" gives "B&&A&&C"; saving "D" gives "D&&A&&B".
                for (int i = 0, j = 1; i < (strArray.Length >= 3 ? 3 : strArray.Length) && j < 3; i++)
                {
                    if (!account.Equals(strArray[i]))
                    {
                        j += 1;
                        new_string += "&&" + strArray[i];
                    }
                }
            }

            LDB.Cfg.Set(key, new_string);
        }
    }
}
