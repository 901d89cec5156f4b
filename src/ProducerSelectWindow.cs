/*
 * Producer picker that returns its choice through the shared ProducerSelectParams object, which
 * the caller can read after the dialog ends with 1. In single mode a checked row sets ProducerId,
 * ProducerNO and ProducerName; the optional select-all button clears them. In multiple mode, rows
 * are copied from the paged search list into #producer_select_list, which can be prefilled from
 * the ids in Value. Saving writes the ids back as ProducerIds.
 */
namespace LorreZo.Control
{
    using System;
    using System.Collections.Generic;
    using LorreZo.Model;
    using Htmlayout;
    using System.Collections;
    using System.Linq;

    /// <summary>
    /// Serves as both input and output of the dialog: AllowSelectAll, Multiple and Value are read
    /// on load, and the other fields are written before the dialog closes.
    /// </summary>
    class ProducerSelectParams
    {
        public bool AllowSelectAll;
        public int ProducerId;
        public string ProducerNO;
        public string ProducerName;
        public bool Multiple = false;
        /// <summary>
        /// Comma-separated producer ids used to prefill the selection list in multiple mode.
        /// </summary>
        public string Value;
        public string FollowerName;
        public string ProducerIds;
    }

    [WindowAttribute(View = "setting/producer/Producer_select.html", Style = Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Title = "选择生产商", Width = 900, Height = 600)]
    class ProducerSelectWindow : BaseWindow<ProducerSelectParams>
    {
        protected override void OnLoad()
        {
            if (this.args.AllowSelectAll)
            {
                Q("#btn_all").SetStyleAttr("display", "block");
            }
            if (this.args.Multiple)
            {
                // An empty multiple attribute is enough to switch the list to multi-select.
                Q("#producer_list").SetAttr("multiple", string.Empty);
                if (!string.IsNullOrEmpty(this.args.Value))
                {
                    // A Value such as "3,7" becomes the list ["3","7"] for getBatch. Each returned
                    // row is rendered from the hidden template row, with its producer_id as
                    // rec_id.
                    IList result = (IList)DB.Call("setting.Producer.getBatch", new List<string>(this.args.Value.Split(',')));
                    foreach (object item in result)
                    {
                        IDictionary<string, object> row = (IDictionary<string, object>)item;
                        Element newTr = Q("#producer_list_temp > tr").Clone().AppendTo(Q("#producer_select_list"), true).SetAttr("rec_id", row["producer_id"]);
                        newTr.Field("producer_no").SetValue(row["producer_no"]);
                        newTr.Field("producer_name").SetValue(row["producer_name"]);
                        newTr.Field("contact").SetValue(row["contact"]);
                    }
                }
            }
            else
            {
                // Single mode hides the selection panel and its splitter.
                Q(".hide_multi").SetStyleAttr("display", "none");
                Q(".vsplitter").SetStyleAttr("display", "none");
            }
            this.OnSearch();
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            Dictionary<string, object> qp = this.ToQueryParam(".flat_bar", "[qp]");
            // is_disabled=1 is added to every search; its effect is decided by the query.
            qp.Add("is_disabled","1");
            Q("#producer_list").DbPageBind("setting.Producer.query", qp);
        }

        [Click("#btn_all")]
        void OnClickAll()
        {
            this.args.ProducerId = 0;
            this.args.ProducerNO = "";
            this.args.ProducerName = "";
            this.EndDialog(1);
        }

        [Click("#btn_ok"), DblClickTR("#producer_list")]
        void OnClickOK()
        {
            // In multiple mode, OK and double-click move the checked rows into the selection list
            // instead of closing.
            if (this.args.Multiple)
            {
                this.OnDbSelectList();
                return;
            }
            Element tr = Q("#producer_list > tr:checked");
            if (tr == null)
            {
                this.Alert("请选择生产商");
                return;
            }
            this.args.ProducerId = tr.RecId();
            this.args.ProducerNO = tr.Field("producer_no").StringValue;
            this.args.ProducerName = tr.Field("producer_name").StringValue;
            this.EndDialog(1);
        }

        /// <summary>
        /// Copies each checked search row that is not already listed (matched by rec_id) into the
        /// selection list, then checks and scrolls to the last one handled. For example, checked
        /// ids 4 and 9 with 4 already listed add only 9 and leave 9 selected. With nothing checked,
        /// last stays 0 and an alert is shown.
        /// </summary>
        void OnDbSelectList()
        {
            int last = 0;
            foreach (Element item in A("#producer_list > tr:not(.header):checked"))
            {
                int producerId = item.RecId();
                Element elt = Q(string.Format("#producer_select_list > tr[rec_id={0}]", producerId));
                if (elt == null)
                {
                    Element newTr = Q("#producer_list_temp > tr").Clone().AppendTo(Q("#producer_select_list"), true).SetAttr("rec_id", producerId);
                    newTr.Field("producer_no").SetValue(item.Field("producer_no").StringValue);
                    newTr.Field("producer_name").SetValue(item.Field("producer_name").StringValue);
                    newTr.Field("contact").SetValue(item.Field("contact").StringValue);
                }
                last = producerId;
            }
            if (last != 0)
            {
                Q("#producer_select_list").UnselectAll();
                Q(string.Format("#producer_select_list > tr[rec_id={0}]", last)).SetState(ElementState.STATE_CHECKED).ScrollToView(false);
            }
            else
            {
                this.Alert("请选择生产商");
            }
            if (!this.args.Multiple)
            {
                this.OnClickOK();
            }
        }

        [Click("#btn_clear")]
        void OnClickClear()
        {
            Q("#producer_select_list").ListViewClear();
        }

        [Click("#btn_delete"), DblClickTR("#producer_select_list")]
        void OnClickDelete()
        {
            Element tr = Q("#producer_select_list > tr:checked");
            if (tr == null)
            {
                this.Alert("请选择要删除的记录");
                return;
            }
            // Removes every checked row, not only the first one found above.
            Q("#producer_select_list").A(":root > tr:checked").ForEach(e => e.Destroy());
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            List<int> producerIds = new List<int>();
            List<string> producerNames = new List<string>();
           
            // Every non-header row of the selection list is collected in list order, whether
            // checked or not.
            this.ForEach(element=>{
                producerIds.Add(element.RecId());
                producerNames.Add(element.Field("producer_name").StringValue);
            }, "#producer_select_list>tr:not(.header)");
           

            this.args.ProducerIds = string.Join<int>(",", producerIds);
            // The name is "多选" for two or more picks, the single name for one, and empty for none;
            // with none, ProducerIds is also empty.
            this.args.ProducerName = producerNames.Count > 1 ? "多选" : (producerNames.Count == 1 ? producerNames[0] : string.Empty);
            this.EndDialog(1);
        }
    }
}
