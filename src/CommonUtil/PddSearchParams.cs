/*
 * Holds one search request: the raw input, its kind and the text actually searched, built either
 * from a caller-chosen kind checked against id, phone and simple, or from a result dictionary
 * whose success flag picks search_text or the raw input.
 */
using System.Collections.Generic;
using fastJSON;

namespace CommonUtil
{
    // 出来后的结果
    public class PddSearchParams
    {
        public string input;

        // 类型
        // id 订单号
        // phone 手机号
        // simple 模糊搜索，反正什么都检索
        public string type; // id, simple, phone

        // 是否转换成功
        public bool success;

        // 实际的搜索文本，用 '123'  的方式
        public string searchText;

        public PddSearchParams()
        { }

        // 直接转换 = 调用方已经确定输入业务才走进这个搜索
        public PddSearchParams(string input, string type)
        {
            if (type != "id" && type != "phone" && type != "simple")
            {
                throw new Htmlayout.AlertException("类型错误");
            }
            this.input = input;
            this.type = type;
            this.searchText = input;
        }

        public PddSearchParams(IDictionary<string, object> iDc)
        {
            // Keys input, type and success must all be present; search_text is read only when
            // success is true.
            input = iDc["input"].ToString();

            type = iDc["type"].ToString();

            success = iDc["success"].ToBool();

            if (success)
            {
                var txt = iDc["search_text"].ToString();

                // Strips the first and last character, so "'138'" becomes "138"; fewer than two
                // characters makes Substring throw.
                if (type == "phone")
                {
                    // 这种特殊情况，去掉首尾字符
                    txt = txt.Substring(1, txt.Length - 2);
                }

                // The fixed suffix is added to every successful result, phone or not.
                this.searchText = txt + "$^`~"; // 就是为了 phone 为 simple 的时候能多匹配一下
            }
            else
            {
                this.searchText = this.input;
            }
        }
    }
}
