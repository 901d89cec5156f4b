/*
 * Collects production process records into one summary list, grouped by producer when the mode is
 * 1 and by spec for any other value. OnLoad reads the mode from local config, shows the matching
 * option's text on the query-type button, attaches the matching "all" handler to the list and then
 * runs the first query. Every refresh goes through OnClickSearch, which binds either the given id
 * list or the query parameters. Picking a mode option saves it back to config, re-attaches the
 * list and queries again, so the next opening starts in the same mode.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    class ProcessExtCollectionParams
    {
        /// <summary>
        /// When this list is non-null and non-empty, only these ids are queried and queryParams is
        /// ignored.
        /// </summary>
        public List<int> processExtIds = null;
        public Dictionary<string, object> queryParams = null;
    }

    [Window(View = "goods/bom_process/process_ext_collect.html", Title = "物料汇总", Width = 1024, Height = 700)]
    class ProcessExtCollectWindow : BaseWindow<ProcessExtCollectionParams>
    {
        /// <summary>
        /// Grouping mode: 1 means by producer, and any other value, including the default 0, means
        /// by spec.
        /// </summary>
        int type;


        protected override void OnLoad()
        {
            var now = LorreZo.Service.Session.Now;
            type = LorreZo.Model.LDB.Cfg.Get("process_ext_collect_config", 0);
            // The button label is the text of the option whose mode attribute equals the stored
            // value.
            Q("#btn_query_type").SetText(Q("#opt_query_mode>option[mode=" + type + "]").GetText(), true);
            switch (this.type)
            {
                case 1:
                    Q("#process_ext_collect_list").Xcall("attach", "process.ext.ProcessExt.processExtCollectAllByProducer");
                    break;
                default:
                    Q("#process_ext_collect_list").Xcall("attach", "process.ext.ProcessExt.processExtCollectAllBySpec");
                    break;
            }

            OnClickSearch();

        }
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var param = args.queryParams;
            using (DB.Protect(true, 180 * 1000))
            {
                // A null or empty id list falls through to the parameter query. For example, ids
                // [5, 9] with type 1 bind processExtCollectByProducer with those two ids.
                if (args.processExtIds != null && args.processExtIds.Count != 0)
                {
                    switch (this.type)
                    {
                        case 1:
                            Q("#process_ext_collect_list").DbPageBind("process.ext.ProcessExt.processExtCollectByProducer", args.processExtIds);
                            break;
                        default:
                            Q("#process_ext_collect_list").DbPageBind("process.ext.ProcessExt.processExtCollectBySpec", args.processExtIds);
                            break;
                    }
                }
                else
                {
                    switch (this.type)
                    {
                        case 1:
                            Q("#process_ext_collect_list").DbPageBind("process.ext.ProcessExt.processExtCollectAllByProducer", param);
                            break;
                        default:
                            Q("#process_ext_collect_list").DbPageBind("process.ext.ProcessExt.processExtCollectAllBySpec", param);
                            break;
                    }
                }
            }
        }

        [MouseClick("#opt_query_mode>option")]
        private void OnClickQueryMode(Element e)
        {
            // The value is written to config before the refresh, so OnLoad restores this mode the
            // next time the window opens.
            type = e.AttrInt("mode");
            LorreZo.Model.LDB.Cfg["process_ext_collect_config"] = type;
            Q("#btn_query_type").SetText(e.GetText(), true);
            // The list is re-attached before OnClickSearch, so the bound list uses the handler for
            // the new mode.
            Q("#process_ext_collect_list").Xcall("attach", type == 1 ? "process.ext.ProcessExt.processExtCollectAllByProducer" : "process.ext.ProcessExt.processExtCollectAllBySpec");
            OnClickSearch();
        }

    }
}
