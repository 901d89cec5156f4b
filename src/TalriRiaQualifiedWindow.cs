/*
 * Two plain data holders: a missing-validation switch with a list of scan provider names, and an
 * event argument carrying one code.
 */
using System.Collections;
using Htmlayout;
using CommonUtil;
using WebSocketSharp;
using LorreZo.Model;

namespace LorreZo.Control
{
    internal class MissingValidation
    {
        public bool openMissingValidation;
        public ArrayList scanProvidersNames;
    }

    /// <summary>
    /// 序列号排序事件参数
    /// </summary>
    public class SerialSortEventArgs
    {
        /// <summary>
        /// 物流商编码
        /// </summary>       
        public string Code { get; set; }


    }
}
