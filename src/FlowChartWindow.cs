/*
 * Edits a strategy flowchart on a drawing-board base class. LoadItems builds the palette of node
 * classes, LoadStrategy rebuilds a saved chart, and the user places, connects, configures and
 * deletes nodes. Two maps keyed by node element hold the state: elementMap keeps class metadata
 * and elementOptions keeps the option values edited through LoadProp, OnPropChange and
 * OnClickMore. PackChart turns the chart into save records, while TmpPackChart produces loadable
 * rows so the zoom slider can redraw through LoadStrategy. Lines are drawn one timer tick after
 * nodes, and timerId marks that pending step. A search routine highlights nodes that match what
 * the user typed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using System.Collections;

namespace LorreZo.Control
{
    /// <summary>
    /// The window's string argument args is compared with a literal in OnLoad. It is passed as the
    /// first argument of most strategy database calls and as Type to the delayed-enable window, so
    /// the value decides which strategy the whole page reads and writes.
    /// </summary>
    [Window(View = "setting/flow_chart.html", Title = "流程设置", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX, Width = 1000, Height = 700)]
    class FlowChartWindow : DrawBoardWindow<string>
    {
        //元素与该元素的配置项映射
        private Dictionary<Element, IDictionary<string, object>> elementMap = new Dictionary<Element, IDictionary<string, object>>();

        //元素与该元素的配置项中Option的映射
        private Dictionary<Element, IDictionary<string, IDictionary<string, object>>> elementOptions = new Dictionary<Element, IDictionary<string, IDictionary<string, object>>>();

        //开始和结束部分的元素对象
        private Element startElement;
        /// <summary>
        /// The end node is never put into elementMap or elementOptions. It shows no properties,
        /// cannot be configured, and is reached when packing only through GetLinkId's fallback to
        /// id 2.
        /// </summary>
        private Element endElement;
        /// <summary>
        /// This is the slider level the panel's pixels are currently drawn at. Level m scales
        /// stored geometry by (m+5)/10, so the default 5 is 1:1, level 1 gives 0.6 and level 9
        /// gives 1.4. Both packers divide by this factor to get back unscaled coordinates.
        /// </summary>
        private int oldMagnification = 5;
        /// <summary>
        /// This is the search window opened by OnClickSearch. It is kept only so OnUnload can end
        /// it together with this page.
        /// </summary>
        private Window searchWin;
        // Class名字与类的配置项映射
        private IDictionary<string, IDictionary<string, object>> sysDictItem = new Dictionary<string, IDictionary<string, object>>();
        // 类名
        private string className;
        // 当前策略的状态
        private int status;
        //开始标记的配置UI
        private string startElementConfigUi;
        /// <summary>
        /// This is the single expand-edit popup shared by all property cells. OnClickExpand reloads
        /// it while it is visible instead of creating another, and OnLoad ends one left from an
        /// earlier load.
        /// </summary>
        private ExpandEditDisplayWindow remarkPopWindow;

        /// <summary>
        /// This is the node whose options the property list currently shows. OnPropChange and
        /// OnClickMore write into elementOptions under this key. LoadProp returns early when asked
        /// for this same node again.
        /// </summary>
        private Element currentElement;

        //用于刷新方块的显示文字
        private Element elementToRefresh;

        /// <summary>
        /// This is the property table. Each row has five cells in fixed order: check box, option
        /// name, comparison, value and second value. checkProp, OnPropChange and OnClickMore
        /// address the cells by these indexes.
        /// </summary>
        [Bind("#prop_list")]
        private Element propList;

        //用于延时操作中的计时器ID
        private int timerId;
        /// <summary>
        /// This is the id of the pending slider redraw timer, or zero when none is pending.
        /// closeSliderTimer cancels it before each new schedule, so only the most recent zoom level
        /// is drawn.
        /// </summary>
        private int sliderTimerId;

        public FlowChartWindow()
        {
        }

        //页面加载完成
        protected override void OnLoad()
        {
            base.OnLoad();
            Element verList = Q("#version_list");
            // The version dropdown is filled from the database for this strategy type.
            // LoadDefaultStrategy, CheckedVersionStatus and the save and enable handlers later
            // read its selected option.
            verList.DbBindSelect("setting.strategy.Strategy.getVersionList", args);
            // For this one strategy type the window title is replaced with a specific caption.
            if (args == "trade_fa_check")
            {
                SetTitle("进财审条件");
            }
            // An expand-edit popup still alive from a previous load is ended with result 2, so it
            // cannot write into cells of the new page.
            if (remarkPopWindow != null)
            {
                remarkPopWindow.EndDialog(2);
            }
            
            // The palette is built before OnInit so the class sprites exist before any chart is
            // drawn or searched by class.
            LoadItems();
            OnInit();

        }
        //页面卸载前
        protected override void OnUnload()
        {
            // The search window is closed with result 1 when the page unloads, because its
            // callback works on this window's node elements.
            if (searchWin != null)
            {
                searchWin.EndDialog(1);
            }
        }

        /**
         * 窗口初始化
         */
        private void OnInit()
        {
            // Initialisation only loads the version that is selected in the version list, or an
            // empty chart when there is none.
            LoadDefaultStrategy();
        }

        /**
        * 在流程图中创建开始和结束节点
        */
        private void CreateStartEndNodes()
        {
            // Positions come from the panel's own size, so the panel must already be laid out. The
            // start node is centred as a 100px box at left = width/2 - 50; for a 1000px wide
            // panel, left is 450.
            var panelBound = panelElement.GetLocation(ElementAreas.SELF_RELATIVE);
            // The start node gets only a bottom connector and the end node only a top one. Under
            // OnConnectFrom and OnConnectTo, lines can leave the start node and enter the end
            // node, but never the reverse.
            startElement = NewItem("开始", true).SetAttr("id", "start_node");
            AddItem(startElement, true, NewConnector("b"));
            int left = panelBound.Width / 2 - 50;
            startElement.SetStyleAttr("left", left + "px");
            startElement.SetStyleAttr("top", "30px");
            startElement.SetStyleAttr("width", "100px");

            endElement = NewItem("结束", true).SetAttr("id", "end_node");
            AddItem(endElement, true, NewConnector("t"));
            endElement.SetStyleAttr("left", (left) + "px");
            // The end node sits 90px above the panel's bottom edge and shares the start node's
            // left. For a 700px high panel its top is 610px.
            endElement.SetStyleAttr("top", (panelBound.Height - 90) + "px");
            endElement.SetStyleAttr("width", "100px");

            // Only the start node is registered in both maps, at first with empty entries.
            // OnSelectItem fills its options on first selection. Both packers read
            // elementOptions[startElement], so without this entry the indexer would throw when
            // packing.
            elementMap[startElement] = new Dictionary<string, object>();
            elementOptions[startElement] = new Dictionary<string, IDictionary<string, object>>();
        }
        //加载默认策略(初次加载时)
        private void LoadDefaultStrategy()
        {
            var versionList = Q("#version_list");
            // A positive integer value of the list loads the checked option's version. Otherwise
            // only the start and end nodes are drawn and nothing is fetched from the server.
            int version_count = versionList.IntegerValue;
            if (version_count > 0)
            {
                var curOption = versionList.Q("option:checked");
                // The checked option's status attribute, 0 when absent, is handed to LoadStrategy.
                // It chooses which stored version is fetched and whether the enable button is
                // disabled.
                this.LoadStrategy(curOption.AttrInt("status", 0));
            }
            else
            {
                //如果没有策略，直接创建默认的图表
                CreateStartEndNodes();
            }
        }


        //加载类的列表
        private void LoadItems()
        {

            // Each row describes one node class: group name, packaged class name, item name,
            // decision flag, config-UI flag and description. Each row becomes one draggable
            // sprite.
            var rows = DB.Rows("setting.strategy.Strategy.getDictList", args);
            var list = Q("#list");
            var firstGroup = list.Child(0);
            foreach (var row in rows)
            {
                string groupName = (string)row["group_name"];
                Element group;
                // Rows without a group go into the list's first child. Other rows go into a div
                // tagged with their group name. That div is created the first time the group
                // appears and found by its attribute for every later row of the same group.
                if (string.IsNullOrEmpty(groupName))
                {
                    group = firstGroup;
                }
                else
                {
                    group = list.Q(string.Format(":root > div[group={0}]", groupName));
                    if (group == null)
                    { //新建group节点
                        // The new group div shows the group name as text and holds an inner div.fl
                        // that receives the sprites. It is given the name fg like the existing
                        // groups.
                        group = new Element("div", groupName).SetAttr("group", groupName).SetAttr("name", "fg")
                                    .Append(new Element("div").SetAttr("class", "fl"));
                        list.Append(group);
                    }
                }

                //创建可拖动的方块
                string classNameWithPackage = (string)row["class_name"];
                // Sprites carry the packaged class name, which OnClickSprite and class search
                // read, and the short name in clz. Every attribute is set with redraw deferred
                // (false), and list.Update() redraws once after the loop.
                var item = new Element("div", row["item_name"])
                        .SetAttr("class_name", classNameWithPackage, false)
                        .SetAttr("clz", GetClassName(classNameWithPackage), false)
                        .SetAttr("is_decision", row["is_decision"], false)
                        .SetAttr("class", "sprite", false);
                // config_ui is set as a bare attribute only when the class has a configuration
                // window. The description, when present, becomes the sprite's tooltip title.
                if (row["has_config_ui"].ToBool())
                {
                    item.SetAttr("config_ui", false);
                }
                string desc = (string)row["description"];
                if (!string.IsNullOrEmpty(desc))
                {
                    item.SetAttr("title", desc, false);
                }
                group.Q("div.fl").Append(item, false);
            }
            list.Update();
        }

        protected override Element OnNewItem()
        {
            // This builds the node for the class chosen in OnClickSprite. The node's metadata is
            // the cached dictionary returned by getDictItem itself, so all new nodes of one class
            // share a single dictionary object, and class_name is written into it below.
            IDictionary<string, object> itemData = getDictItem(className);
            string text = (string)itemData["description"];
            string uiName = (string)itemData["config_ui"];
            Element item;
            // Decision classes get a node with yes and no labels and three connectors (top, left,
            // right). Other classes get a plain node with top and bottom connectors.
            if (itemData["decision"].ToBool())
            {
                item = CreateDecisionNode(text, className, true);
            }
            else
            {
                item = CreateHandleNode(text, className, true);
            }

            // The config attribute marks nodes that open a configuration window on double-click.
            // Both packers read it back as has_config_ui and config_ui.
            if (!string.IsNullOrEmpty(uiName))
            {
                item.SetAttr("config");
            }
            itemData["class_name"] = className;
            elementMap[item] = itemData;

            // The palette sprite that was checked for placement is unchecked once the node exists.
            var checkedSprite = Q("#list .sprite:checked");
            if (checkedSprite != null)
            {
                checkedSprite.SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED);
            }
            // The option map must be registered before LoadProp, which indexes elementOptions for
            // the node. Passing true lets LoadProp record the first choice of required
            // single-select options immediately.
            elementOptions[item] = new Dictionary<string, IDictionary<string, object>>();
            LoadProp(item, itemData,true);

            // Placement ends here, and the board returns to selection mode.
            StartSelect();
            return item;
        }

        protected override void OnSelectItem(Element element)
        {
            // The display-name refresh that OnPropChange left pending is applied before switching
            // selection, so the previously edited node's text matches its options.
            this.RefreshDisplayName();
            IDictionary<string, object> itemData = null;
            if (element != null)
            {
                // Elements without metadata, such as the end node, are turned into null, which
                // only clears the property list.
                if (elementMap.ContainsKey(element))
                {
                    itemData = elementMap[element];
                }
                else //流程模块不显示属性
                {
                    element = null;
                }

                // The start node's empty metadata is filled once with the parameter options
                // fetched from the server. Afterwards its count is 1, so the call is not repeated.
                if (element == startElement)
                {
                    if (itemData != null && itemData.Count == 0)
                    {
                        var options = (List<object>)DB.Call("setting.strategy.Strategy.getParams", args);
                        itemData["options"] = options;
                    }
                }
                else if (itemData != null && itemData.Count == 2)
                { //首次加载的旧节点补充参数配置
                    // Nodes loaded from a saved chart carry only class_name and item_id, a count
                    // of 2. The class metadata, including the option descriptions, is merged in on
                    // first selection, which raises the count so the merge happens once.
                    string className = (string)itemData["class_name"];
                    var sysDictItem = getDictItem(className);
                    foreach (var item in sysDictItem)
                    {
                        itemData[item.Key] = item.Value;
                    }
                }

            }
            // With a null element, LoadProp only clears the list and forgets the current node.
            LoadProp(element, itemData);

        }
        protected override bool OnConnectFrom(Element fromConnector)
        {
            //t模式下的连接点前一个连接点只能为l或r
            if (fromConnector.AttrExists("t"))
            {
                return false;
            }
            else
            {
                //一个出口只能有一个线
                return !ExistsConnect(fromConnector);
            }
        }

        protected override bool OnConnectTo(Element toConnector)
        {
            //只有t模式下的连接点才能作为连接的终点
            return toConnector.AttrExists("t");
        }
        /// <summary>
        /// Clicking a node's icon behaves exactly like double-clicking the node.
        /// </summary>
        protected override void OnClickItemIcon(Element item)
        {
            OnDclickItem(item);
        }
        /// <summary>
        /// 双击方块后打开跳转的页面
        /// </summary>
        [MouseDblClick(".item")]
        private void OnDclickItem(Element element)
        {
            // Only nodes in elementMap can open a window. The end node and any element that is not
            // a flow node return here.
            if (!elementMap.ContainsKey(element))
            {
                //既不是开始处理块也不是正常的处理块
                return;
            }

            string className;
            string uiName;
            IDictionary<string, object> itemData;
            IDictionary<string, object> sysItemData;
            if (element == startElement)
            {
                // The start node opens the window named by the loaded chart's config_ui, if there
                // is one.
                if (string.IsNullOrEmpty(startElementConfigUi))
                {
                    return;
                }
                className = null;
                uiName = startElementConfigUi;
                sysItemData = null;
                itemData = null;
            }
            else
            {
                itemData = elementMap[element];
                className = (string)itemData["class_name"];
                sysItemData = getDictItem(className);
                // Regular nodes use their class's config_ui from the cached metadata. An empty
                // name means the class has no configuration window.
                uiName = (string)sysItemData["config_ui"];
                if (string.IsNullOrEmpty(uiName))
                {
                    return;
                }
            }
            object config = null;
            // The UI name may carry a JSON configuration after its first colon. For example,
            // 'XWindow:{"k":1}' splits into the window name XWindow and the decoded object with k
            // = 1. Without a colon, config stays null.
            int pos = uiName.IndexOf(':');
            if (pos != -1)
            {
                config = JSON.Decode(uiName.Substring(pos + 1));
                uiName = uiName.Substring(0, pos);
            }
            // This one window also requires a specific user right; without it only an alert is
            // shown and nothing opens.
            if (uiName == "CustomerClassListWindow" && !ModelUtils.HasRight("crm_archive_class"))
            {
                this.Alert("无权限");
            }
            else
            {
                ((Window)this).DoModal(uiName, config);
            }

            //如果策略发生了变化，刷新配置改动后，应该刷新显示的属性列表
            if (sysItemData != null)
            {
                // After the modal closes, LoadProp is called with the class metadata, now fetched
                // through the cache. Start-node windows skip this because sysItemData stays null
                // for them.
                sysItemData = getDictItem(className);
                LoadProp(element, sysItemData);
            }

        }

        private IDictionary<string, object> getDictItem(string className)
        {
            // Class metadata is cached per packaged class name, so the server is asked once per
            // class for the window's lifetime. Every caller receives the same dictionary instance
            // and sees changes others make to it.
            if (sysDictItem.ContainsKey(className))
            {
                return sysDictItem.GetValue(className);
            }
            IDictionary<string, object> item = (IDictionary<string, object>)DB.Call("setting.strategy.Strategy.getDictItem", className);
            sysDictItem.Add(className, item);
            return item;
        }

        /// <summary>
        /// 从带有包名的类名中抽取出不带包名的类名
        /// </summary>
        private String GetClassName(String classNameWithPackage)
        {
            // The text after the last dot is kept, so 'a.b.Clazz' gives 'Clazz'. With no dot,
            // LastIndexOf returns -1 and Substring(0) keeps the whole string.
            int pos = classNameWithPackage.LastIndexOf('.');
            return classNameWithPackage.Substring(pos + 1);
        }

        /**
         * 创建一个普通的方块
         */
        private Element CreateHandleNode(string text, string className, bool update)
        {
            // update is false while LoadStrategy creates many nodes, deferring the redraw to one
            // panel update. It is true when the user places a single node.
            Element element = NewItem(text, update);
            element.SetAttr("clz", GetClassName(className), update); //剔除类名中的包名只保留类名

            AddItem(element, update, NewConnector("t"), NewConnector("b"));

            return element;
        }

        /** 创建判断方块 */
        private Element CreateDecisionNode(string text, string className, bool update)
        {
            // The decision attribute is what both packers, GetPreciseLocation and OnNewItem's
            // caller paths test to tell decision nodes apart.
            Element element = NewItem(text, update).SetAttr("decision", update);

            element.Append(new Element("div").SetAttr("split", string.Empty), update); //分割用的子元素

            // The yes label is appended before the no label, after a split child. Connectors are
            // then added in the order top, left, right.
            element.Append(new Element("div", "是").SetAttr("yes", string.Empty), update);
            element.Append(new Element("div", "否").SetAttr("no", string.Empty), update);
            element.SetAttr("clz", GetClassName(className), update); //剔除类名中的包名只保留类名

            AddItem(element, update, NewConnector("t"), NewConnector("l"), NewConnector("r"));

            return element;
        }

        [MouseDown("#slider_add")]
        private void OnClickSliderAdd() 
        {
            // The slider runs from 1 to 9. The add button stops at 9 and the subtract button at 1,
            // and each press redraws at once instead of waiting for the wheel debounce.
            int magnification = Q("#slider").IntegerValue;
            if (magnification == 9)
            {
                return;
            }
            magnification++;
            Q("#slider").SetValue(magnification);
            // The checked version's status is passed along, so the redraw keeps the enable button
            // state of the shown version.
            int status = CheckedVersionStatus();
            closeSliderTimer();
            LoadSliderStrategy(status, magnification);
        }


        [MouseDown("#slider_sub")]
        private void OnClickSliderSub()
        {
            int magnification = Q("#slider").IntegerValue;
            if (magnification == 1)
            {
                return;
            }
            magnification--;
            Q("#slider").SetValue(magnification);
            int status = CheckedVersionStatus();

            closeSliderTimer();
            LoadSliderStrategy(status, magnification);
        }

        [ButtonStateChanged("#slider")]
        private void OnSlideWheel()
        {
            // Wheel changes are debounced: each change cancels the pending redraw and schedules a
            // new one 300ms later, so a fast scroll draws only its final level. Values outside
            // 1..9 are ignored.
            int magnification = Q("#slider").IntegerValue;
            if (magnification < 1 || magnification > 9)
            {
                return;
            }
            int status = CheckedVersionStatus();
            closeSliderTimer();
            sliderTimerId = Window.SetTimeout(() => {
                LoadSliderStrategy(status, magnification);
            }, 300);
        }

        private void closeSliderTimer() {
            // Zero means no slider timer is pending. The id is reset after clearing so a later
            // call does not clear a timer that already finished.
            if (sliderTimerId == 0) {
                return;
            }
            Window.ClearTimer(sliderTimerId);
            sliderTimerId = 0;
        }

        private int CheckedVersionStatus()
        {
            var checkedOption = Q("#version_list").Q("option:checked");
            // The result is 0 when no option is checked or the checked option lacks a status
            // attribute.
            return checkedOption == null ? 0 : checkedOption.AttrInt("status", 0);
        }

        /// <summary>
        /// This snapshots the current chart as rows shaped like the items LoadStrategy reads from
        /// the server, with item_id, success_to, fail_to and JSON-string position and options.
        /// Zooming can then rebuild the panel without a database round trip.
        /// </summary>
        private List<object> TmpPackChart(int magnification)
        {
            int count = 0;
            // The loop waits while a previous load's connection step is pending, sleeping 10ms up
            // to about 1000 times before throwing an alert. LoadSliderStrategy only calls this
            // when timerId is 0, so on that path the loop exits at once.
            while (this.timerId > 0) {
                if (count++ > 1000) {
                    throw new AlertException("页面缩放失败，请尝试重新加载页面，错误代码flowchart1001");
                }
                Thread.Sleep(10);
            }
            // Ids start at 3 in elementOptions order, leaving 1 for the start node and 2 for the
            // end node. The start node also gets a number here, but its row is written with id 1.
            Dictionary<Element, int> element2Id = new Dictionary<Element, int>();
            int id = 3; //保留id=1给开始元素
            Dictionary<int, IDictionary<string, IDictionary<string, object>>> target_list = new Dictionary<int, IDictionary<string, IDictionary<string, object>>>();
            foreach (var item in elementOptions)
            {
                element2Id[item.Key] = id;
                target_list[id] = item.Value;
                id++;
            }

            List<object> itemList = new List< object>();

            // Positions are divided by the scale they are drawn at. With oldMagnification 9, a
            // left of 140px becomes 140*10/14 = 100, the unscaled value that LoadStrategy
            // multiplies by the new level's factor.
            RECT startPos = startElement.GetLocation(ElementAreas.CONTAINER_RELATIVE);
            bool zigzag;
            int? startToId = null;
            // The start node's only exit is its bottom connector. A zigzag line makes the stored
            // target negative through GetLinkId.
            Element anotherItem = this.GetConnectorToItem(this.GetBottomConnector(startElement), out zigzag);
            if (anotherItem != null)
            {
                startToId = this.GetLinkId(element2Id, anotherItem, zigzag);
            }
            // The start row always uses id 1 and carries its options and its config window name,
            // so a redraw restores them exactly.
            IDictionary<string, object> startItem = new Dictionary<string, object>() 
            {
                { "item_id", 1 },    //策略项中的唯一id 
                { "class_name", string.Empty },    //类名
                { "success_to", startToId },
                { "fail_to", 0 },
                { "position", fastJSON.JSON.ToJSON(new int[] { startPos.Left * 10 / (this.oldMagnification + 5), startPos.Top * 10 / (this.oldMagnification + 5), startPos.Width * 10 / (this.oldMagnification + 5), startPos.Height * 10 / (this.oldMagnification + 5) }) },
                { "strategy_id", string.Empty },    //策略项对应的策略id
                { "options", fastJSON.JSON.ToJSON(elementOptions[startElement]) },
                { "describe", string.Empty },    //摘要
                { "item_name", string.Empty },    //策略项名称
                { "is_decision", string.Empty },    //是否判断项
                { "has_config_ui", !string.IsNullOrEmpty(startElementConfigUi) },    //是否可点击
                { "config_ui", startElementConfigUi }    //窗口名称
            };

            itemList.Add(startItem);

            foreach (var item in this.elementOptions)
            {
                Element element = item.Key;
                if (element == startElement)
                { //已经添加过
                    continue;
                }
                int item_id = element2Id[element];
                
                RECT stepPos = element.GetLocation(ElementAreas.CONTAINER_RELATIVE);
                //SHOW:left:91px;top:312px;width:100px;height:46px;      
                IDictionary<string, object> stepItem = new Dictionary<string, object>() { 
                { "item_id", item_id},  //策略项中的唯一id 
                { "class_name", elementMap[element]["class_name"] },    //类名
                { "position" , fastJSON.JSON.ToJSON(new int[]{stepPos.Left*10/(this.oldMagnification+5), stepPos.Top*10/(this.oldMagnification+5), stepPos.Width*10/(this.oldMagnification+5), stepPos.Height*10/(this.oldMagnification+5)}) },
                { "options", fastJSON.JSON.ToJSON(elementOptions[element]) },
                { "describe", element.GetData("describe", string.Empty) }
                };
                int? successToItemId = null;
                int? fail_to_item_id = null;
                // For decision nodes, the left exit's target goes into success_to and the right
                // exit's into fail_to. Other nodes only use their bottom exit as success_to.
                bool isDecision = element.AttrExists("decision");
                if (isDecision)
                {
                    var leftToElement = GetConnectorToItem(GetLeftConnector(element), out zigzag);
                    if (leftToElement != null)
                    {
                        successToItemId = GetLinkId(element2Id, leftToElement, zigzag);
                    }
                    var rightToElement = GetConnectorToItem(GetRightConnector(element), out zigzag);
                    if (rightToElement != null)
                    {
                        fail_to_item_id = GetLinkId(element2Id, rightToElement, zigzag);
                    }
                }
                else
                {
                    var bottomConnector = GetBottomConnector(element);
                    if (bottomConnector == null)
                    { //新加方块处于编辑状态时可能会出现
                        continue;
                    }
                    var successToItem = GetConnectorToItem(bottomConnector, out zigzag);
                    if (successToItem != null)
                    {
                        successToItemId = GetLinkId(element2Id, successToItem, zigzag);
                    }
                }



                stepItem["success_to"] = successToItemId;
                stepItem["fail_to"] = fail_to_item_id;

                // strategy_id and describe come from the element's data, and the item name from
                // its text child. has_config_ui is true exactly when the config attribute exists.
                stepItem["strategy_id"] = element.GetData("strategy_id", 0);
                stepItem["item_name"] = element.Q("text").GetText();
                stepItem["is_decision"] = isDecision;
                stepItem["has_config_ui"] = element.Attr("config") != null;
                stepItem["config_ui"] = element.Attr("config");


                itemList.Add(stepItem);
            }
            // The end row always uses id 2, has no options and no outgoing links, and keeps its
            // strategy_id data.
            RECT endPos = endElement.GetLocation(ElementAreas.CONTAINER_RELATIVE);

            IDictionary<string, object> endItem = new Dictionary<string, object>() 
            {
                { "item_id", 2 },    //策略项中的唯一id 
                { "class_name", string.Empty },    //类名
                { "success_to", 0 },
                { "fail_to", 0 },
                { "position" ,fastJSON.JSON.ToJSON(new int[] { endPos.Left * 10 / (this.oldMagnification + 5), endPos.Top * 10 / (this.oldMagnification + 5), endPos.Width * 10 / (this.oldMagnification + 5), endPos.Height * 10 / (this.oldMagnification + 5) }) },
                { "strategy_id", endElement.GetData("strategy_id", 0) },
                { "options", null },
                { "describe", string.Empty },
                { "item_name", null},    //策略项名称
                { "is_decision", null},    //是否判断项
                { "has_config_ui", false },
                { "config_ui", null}    //窗口名称
            };
            itemList.Add(endItem);
            return itemList;
        }

        private void LoadSliderStrategy(int status, int magnification = 5)
        {
            // Lines of the previous load are still pending, so the redraw is retried after they
            // have been drawn.
            if (this.timerId > 0)
            {
                // The previous retry timer is replaced, and this call reschedules itself every
                // 10ms until the pending connection step has run and reset timerId.
                closeSliderTimer();
                sliderTimerId = Window.SetTimeout(() => {
                    LoadSliderStrategy(status, magnification);
                }, 10);
                return;
            }
            // The snapshot is taken at the old scale before oldMagnification is updated, so the
            // reload multiplies unscaled coordinates by the new factor. Updating the field first
            // would divide by the new factor and leave the size unchanged.
            List<object> chart_info = TmpPackChart(magnification);
            LoadStrategy(status, chart_info, magnification);
            this.oldMagnification = magnification;
        }


        /// <summary>
        /// 加载已保存的策略
        /// status 是否启用策略
        /// elementListInfo 流程图表信息
        /// magnification 图表缩放比
        /// </summary>
        private void LoadStrategy(int status, List<object> elementListInfo = null, int magnification = -1)
        {
            if (timerId != 0)
            {
                Window.ClearTimer(timerId);   //关闭定时器，防止单击启用按钮后会立即执行加载流程的操作
                timerId = 0;
            }
            // Without an explicit level, the slider resets to 5 (scale 1.0). This happens on
            // version changes, on the first load and after saving.
            if (magnification == -1)
            {
                magnification = 5;
                Q("#slider").SetValue(magnification);
                oldMagnification = magnification;
            }
            List<object> itemList = null;
            if (elementListInfo == null)
            {
                // Without rows from the caller, the version identified by args and status is
                // fetched from the server. Rows passed in come from TmpPackChart during zooming.
                itemList = (List<object>)DB.Call("setting.strategy.Strategy.get", args, status);
            }
            else
            {
                itemList = elementListInfo;
            }

            // The enable button is disabled when this version's status is 1 and enabled otherwise.
            Q("#btn_enable").ChangeState(status == 1, ElementState.STATE_DISABLED);  //根据状态，设置启用按钮的样式
            // The loading attribute stays on the panel until LoadChartConnections removes it after
            // the lines are drawn.
            panelElement.SetAttr("loading", string.Empty);
            // Clearing the panel removes every node, so all per-node state is reset before the
            // start and end nodes are recreated. This includes the pending refresh, the placement
            // class, the current node and the start node's config window.
            ClearPanel();
            elementMap.Clear();
            elementOptions.Clear();
            currentElement = null;
            className = null;
            elementToRefresh = null;
            startElementConfigUi = string.Empty;

            SetDirty(false);
            CreateStartEndNodes();//由于清除了画布，先恢复开始和结束元素

            this.status = status;
            // This maps absolute item ids to their elements for the deferred connection step.
            Dictionary<int, Element> id2Element = new Dictionary<int, Element>();
            //先创建节点
            foreach (IDictionary<string, object> item in itemList)
            {
                int id = (int)item["item_id"];
                // Negative ids are made positive before the lookups and the id2Element key are
                // built from them.
                if (id < 0)
                {
                    id = -id;
                }

                //格式为[left,top,width,height]
                string position = (string)item["position"];
                // position is a JSON string holding [left, top, width, height] in unscaled pixels.
                List<object> pos = (List<object>)JSON.Decode(position);

                string itemName = (string)item["item_name"];

                bool has_config_ui = item["has_config_ui"].ToBool();

                bool is_decision = item["is_decision"].ToBool();

                Element element;

                // Ids 1 and 2 reuse the freshly created start and end nodes instead of building
                // new ones.
                if (id == 1)
                {
                    element = this.startElement;
                    if (has_config_ui)
                    {
                        element.SetAttr("config", string.Empty, false);
                        // The start node's configuration window name is remembered for
                        // OnDclickItem and written back by TmpPackChart.
                        startElementConfigUi = (string)item["config_ui"];
                    }

                }
                else if (id == 2)
                {
                    element = endElement;
                }
                else if (!is_decision)
                { //普通结点
                    string className = (string)item["class_name"];
                    element = CreateHandleNode(itemName, className, false);
                    if (has_config_ui)
                    {
                        element.SetAttr("config", string.Empty, false);
                    }
                }
                else
                {//判断节点
                    string className = (string)item["class_name"];
                    element = CreateDecisionNode(itemName, className, false);
                    if (has_config_ui)
                    {
                        element.SetAttr("config", string.Empty, false);
                    }

                }
                // item_id keeps the raw stored value. strategy_id and describe are read later by
                // the packers, itemEdit and RefreshDisplayName, and a null describe becomes an
                // empty string.
                element.SetData("item_id", item["item_id"], false);
                element.SetData("strategy_id", item["strategy_id"], false);
                element.SetData("describe", item["describe"] == null ? string.Empty : item["describe"], false);

                int left = (int)pos[0];
                int top = (int)pos[1];
                int width = (int)pos[2];
                int height = (int)pos[3];

                // Stored geometry is unscaled. At level m each value is multiplied by (m+5)/10
                // with integer division, so a left of 100 becomes 140px at level 9 and 60px at
                // level 1.
                element.SetStyleAttr("left", left * (magnification + 5) / 10 + "px", false);
                element.SetStyleAttr("top", top * (magnification + 5) / 10 + "px", false);
                element.SetStyleAttr("width", width * (magnification + 5) / 10 + "px", false);
                element.SetStyleAttr("height", height * (magnification + 5) / 10 + "px", false);
                // Font size is 9 + (m+1)/2 with integer division, which gives 10px at level 1,
                // 12px at level 5 and 14px at level 9.
                element.SetStyleAttr("font-size", (9 + (magnification + 1) / 2) + "px", false);
                // Minimum width and height are 12*(m+3)/10, which gives 4px at level 1, 9px at
                // level 5 and 14px at level 9.
                element.SetStyleAttr("min-width", (12 * (magnification + 3)) / 10 + "px", false);
                element.SetStyleAttr("min-height", (12 * (magnification + 3)) / 10 + "px", false);
                id2Element[id] = element;


                if (id == 2)
                { //结束元素不作为流程块保存
                    continue;
                }
                // Loaded regular nodes get only class_name and item_id. That count of 2 is what
                // OnSelectItem and the searches test before merging in class metadata.
                if (id != 1)
                {
                    //保存下节点数据，以便后续保存
                    string className = (string)item["class_name"];
                    elementMap[element] = new Dictionary<string, object>(){
                    {"class_name", className},
                    {"item_id", id}
                    };
                }
                // options is a JSON object mapping each option id to its stored settings. When
                // decoding yields null, the node gets an empty option map.
                string options = (string)item["options"];
                IDictionary<string, object> propInValues = (IDictionary<string, object>)JSON.Decode(options);
                IDictionary<string, IDictionary<string, object>> propInfos = new Dictionary<string, IDictionary<string, object>>();
                if (propInValues != null)
                {
                    foreach (var propInValue in propInValues)
                    {
                        propInfos[propInValue.Key] = (IDictionary<string, object>)propInValue.Value;
                    }
                }

                // The start node passes through here too, so its saved options replace the empty
                // map made by CreateStartEndNodes.
                elementOptions[element] = propInfos;


            }

            panelElement.Update();

            SetDirty(false);

            // Lines are drawn on a timer 10ms later because the positions set above take effect
            // only after this pass. timerId marks the pending step for LoadStrategy, TmpPackChart
            // and LoadSliderStrategy.
            timerId = Window.SetTimeout(() =>
            {
                //创建连接线
                LoadChartConnections(itemList, id2Element);
            }
            , 10);



        }

        private void LoadChartConnections(List<object> itemList, Dictionary<int, Element> id2Element)
        {
            //创建连接线... 需要放到下一次window timer执行，因为position还未生效

            foreach (IDictionary<string, object> item in itemList)
            {
                int id = (int)item["item_id"];
                if (id == 2)
                { //结束元素不需加连接线
                    continue;
                }
                Element element = id2Element[id];

                // A negative target means the line was a zigzag. For example, -5 draws a zigzag
                // line to item 5, while 5 draws a direct one; zero or null draws nothing.
                int? successTo = (int?)item["success_to"];
                int? failTo = (int?)item["fail_to"];
                if (successTo != null)
                {
                    if (successTo != 0 || successTo == null)
                    {
                        bool success_to_is_right = true;

                        if (successTo != null && successTo < 0)
                        {
                            success_to_is_right = false;
                            successTo = -successTo;
                        }

                        Element nextElement = id2Element[(int)successTo];

                        //创建正确流程连接线
                        Element[] elements = GetItemConnectors(element);
                        Element connectorFrom;
                        // The start node's exit is its first connector, other nodes use their
                        // second for success, and the fail exit uses the third. Lines always end
                        // on the target's first connector.
                        if (id == 1)
                        {
                            connectorFrom = elements[0];
                        }
                        else
                        {
                            connectorFrom = elements[1];
                        }
                        Element[] nextElements = GetItemConnectors(nextElement);
                        Element connectorTo = nextElements[0];

                        if (success_to_is_right)
                        {
                            this.DirectConnect(connectorFrom, connectorTo, false);
                        }
                        else
                        {
                            this.ZigZagConnect(connectorFrom, connectorTo, false);
                        }

                    }
                }
                if (failTo != null)
                {
                    if (failTo != 0 || failTo == null)
                    {
                        bool fail_to_is_right = true;

                        if (failTo != null && failTo < 0)
                        {
                            fail_to_is_right = false;
                            failTo = -failTo;
                        }
                        Element failElement = id2Element[(int)failTo];

                        //创建失败流程连接线
                        Element[] elements = GetItemConnectors(element);
                        Element[] nextElements = GetItemConnectors(failElement);
                        Element connectorFrom = elements[2];
                        Element connectorTo = nextElements[0];

                        if (fail_to_is_right)
                        {
                            this.DirectConnect(connectorFrom, connectorTo, false);
                        }
                        else
                        {
                            this.ZigZagConnect(connectorFrom, connectorTo, false);
                        }
                    }

                }

            }

            // Once every line exists, the panel is redrawn, the loading mark removed and timerId
            // reset, so callers waiting on it can proceed.
            panelElement.Update();
            panelElement.RemoveAttr("loading");

            timerId = 0;
        }


        /// <summary>
        /// 加载元素(流程方块)的属性以便编辑
        /// </summary>
        /// <param name="element">要加载的元素(null时清除属性列表)</param>
        private void LoadProp(Element element, IDictionary<string, object> item, bool selectInteger = false)
        {

            // Reselecting the node already shown keeps the list untouched. LoadStrategy resets
            // currentElement, so a fresh load always rebuilds.
            if (currentElement == element)
            {
                return;
            }

            currentElement = element;

            // The list is cleared before the null check, so a null element leaves it empty with no
            // current node.
            propList.ListViewClear();

            if (element == null)
            {
                return;
            }
          
            // Each option describes one property: id, name, type, compares, template, default
            // value and a required flag. Without options the list stays empty.
            List<object> options = (List<object>)item.GetValue("options");

            if (options == null || options.Count == 0)
            {
                return;
            }

            
            // The node's saved values are read from here. The element must already be in
            // elementOptions, or the indexer throws.
            IDictionary<string, IDictionary<string, object>> param = elementOptions[element];

            // Cells are appended in the fixed order check box, name, comparison, value, value2.
            // checkProp and OnPropChange reach them by these indexes.
            foreach (IDictionary<string, object> opt in options)
            {
                //添加行
                Element tr = new Element("tr")
                    .SetAttr("option_id", opt["id"])
                    .Append(new Element("td").SetAttr("type", "bool"))
                    .Append(new Element("td", opt["name"]));

                //加入比较符节点
                Element compare = new Element("td").AppendTo(tr);
                List<object> compares = null;
                // Only more than one comparison turns the cell into a dropdown. A single
                // comparison is shown as plain text further down.
                if (opt.ContainsKey("compares") && (compares = (List<object>)opt["compares"]) != null && compares.Count > 1)
                {
                    compare.SetAttr("type", "dropdown");
                }

                //加入值节点



                Element value = new Element("td").AppendTo(tr);
                Element value2 = new Element("td").AppendTo(tr);

                // The option type picks the editors. Ranges get a second value cell, selections a
                // dropdown, free text an expandable cell, and entity pickers a 'more' cell that
                // OnClickMore opens. MAP_LIST and unknown types leave plain cells.
                string propOptionType = (string)opt["type"];

                switch (propOptionType)
                {
                    case "INTEGER":
                    case "LONG":
                        value.SetAttr("type", "number");
                        value2.SetAttr("type", "number");
                        break;
                    case "SELECT_INTEGER":
                    case "SELECT_LONG":
                    case "SELECT_STRING":
                        value.SetAttr("type", "dropdown").SetAttr("search");
                        break;
                    case "BOOLEAN":
                        value.SetAttr("type", "bool");
                        break;
                    case "STRING":
                    case "STRING_LIST":
                        value.SetAttr("type", "plaintext").SetAttr("expand");
                        break;
                    case "DECIMAL":
                        value.SetAttr("type", "decimal");
                        value2.SetAttr("type", "decimal");
                        break;
                    case "DATE":
                        value.SetAttr("type", "date");
                        value2.SetAttr("type", "date");
                        break;
                    case "TIME":
                        value.SetAttr("type", "time");
                        value2.SetAttr("type", "time");
                        break;
                    case "DATETIME":
                        value.SetAttr("type", "date");
                        value2.SetAttr("type", "date");
                        value.SetAttr("datetime");
                        value2.SetAttr("datetime");
                        break;
                    case "INTEGER_LIST":
                    case "SELECT_STRING_LIST":
                        value.SetAttr("type", "dropdown").SetAttr("check");
                        break;
                    case "LONG_LIST":
                        value.SetAttr("type", "dropdown").SetAttr("check").SetAttr("str_select");
                        break;
                    case "MAP_LIST":
                        break;
                    case "ADDRESS":
                        value.SetAttr("type", "address").SetAttr("more");
                        break;
                    case "SPEC_LIST":
                        value.SetAttr("type", "spec_list").SetAttr("more");
                        break;
                    case "SPEC_NUM":
                        value.SetAttr("type", "spec_num").SetAttr("more");
                        break;
                    case "SUITE_LIST":
                        value.SetAttr("type", "suite_list").SetAttr("more");
                        break;
                    case "INTEGRAL_SUITE":
                        value.SetAttr("type", "integral_suite").SetAttr("more");
                        break;
                    case "JSON":
                        value.SetAttr("type", "json").SetAttr("more");
                        break;
                    case "SUITE_NUM":
                        value.SetAttr("type", "suite_num").SetAttr("more");
                        break;
                    case "GOODS_LIST":
                        value.SetAttr("type", "goods_list").SetAttr("more");
                        break;
                    case "GOODS_RANK":
                        value.SetAttr("type", "goods_rank").SetAttr("more");
                        break;
                    case "WAREHOUSE_SPLIT_WEIGHT":
                        value.SetAttr("type", "warehouse_split_weight").SetAttr("more");
                        break;
                    case "WAREHOUSE_POSTAGE":
                        value.SetAttr("type", "warehouse_postage").SetAttr("more");
                        break;
                }

                //加入到属性列表
                this.propList.Append(tr);
                // Required options are checked and locked, so OnPropChange records their values
                // whenever they change and they cannot be switched off.
                if (opt["require"].ToBool())
                {
                    tr.Child(0).SetState(ElementState.STATE_CHECKED | ElementState.STATE_DISABLED);
                }

                // propInValue is this option's saved entry, or null when the node has none for it.
                IDictionary<string, object> propInValue = param==null?null:param.GetValue((string)opt["id"]);

                List<object> propCompares = opt.GetValue("compares") as List<object>;

                if (propCompares != null && propCompares.Count > 1)
                {                    
                    // The dropdown gets one entry per comparison key with its readable label. The
                    // saved comparison is selected, or the first one when nothing was saved.
                    Element compareOption = compare.Q("popup");    //下拉列表元素
                    
                    //初始化compare列表框的列表项

                    foreach (string c in propCompares)
                    {                        
                        compareOption.Append(new Element("option", CompareToName(c)).SetAttr("value", c));
                    }
                    if (propInValue != null && propInValue.ContainsKey("compare"))
                    {
                        compare.Value = propInValue["compare"];
                    }
                    else
                    {
                        compare.Value = (string)propCompares[0];
                    }

                }
                else
                {
                    // With exactly one comparison, the cell shows its label as text; for example,
                    // GREAT shows '>'. A lone EQUALS leaves the cell empty.
                    int? compareCount = propCompares == null ? null : propCompares.Count;
                    if (opt.GetValue("compares") != null && compareCount == 1)
                    {
                        string type = (string)propCompares[0];
                        if (type != "EQUALS")
                        {
                            compare.Value = CompareToName(type);
                        }
                    }
                }

                if (propOptionType == "SELECT_INTEGER" || propOptionType == "SELECT_LONG" || propOptionType == "SELECT_STRING" ||
                    propOptionType == "INTEGER_LIST" || propOptionType == "LONG_LIST" || propOptionType == "SELECT_STRING_LIST")
                { //下拉

                    // Dropdown choices come from the template, whose entries carry id and value.
                    // They go into the first optgroup, select widget or popup found in the cell,
                    // in that order of preference.
                    List<object> template = (List<object>)opt["template"];

                    if (template != null && template.Count > 0)
                    {
                        Element templateOption = value.Q("optgroup");
                        if (templateOption == null)
                        {
                            templateOption = value.Q("widget[type=select]");
                            if (templateOption == null)
                            {
                                templateOption = value.Q("popup");
                            }
                        }
                        foreach (IDictionary<string, object> v in template)
                        {
                            templateOption.Append(new Element("option", v["value"]).SetAttr("value", v["id"]));
                        }
                        //设置选中的值
                        if (propOptionType == "SELECT_INTEGER" || propOptionType == "SELECT_LONG" || propOptionType == "SELECT_STRING")
                        {
                            // Single selects start on the first template entry. For a new node,
                            // OnPropChange records that choice immediately. elementToRefresh is
                            // saved and restored around the call, so this automatic change does
                            // not queue a refresh of the new node.
                            value.Value = ((IDictionary<string, object>)template[0])["id"];
                            if (selectInteger) {
                                var elementToRefreshTmp = elementToRefresh;
                                OnPropChange(value);
                                elementToRefresh = elementToRefreshTmp;
                            }
                        }
                    }

                }
                else if (propOptionType == "JSON")
                {
                    // JSON options keep their template on the row for OnClickMore and show fixed
                    // text instead of a value.
                    object template = opt["template"];
                    tr.SetAttr("template", JSON.Stringify(template));
                    value.Value = "*** ***";
                }

                if (propInValue != null && propInValue.ContainsKey("value")) //复原已保存的属性和选项值
                {
                    // Picker types show fixed text and keep the stored value in the cell's value
                    // attribute, which OnPropChange reads back when the row changes.
                    if ("ADDRESS" == propOptionType || "SPEC_LIST" == propOptionType || "SPEC_NUM" == propOptionType
                        || "SUITE_LIST" == propOptionType || "integral_suite" == propOptionType || propOptionType == "INTEGRAL_SUITE" || propOptionType == "SUITE_NUM" || propOptionType == "GOODS_LIST" || propOptionType == "WAREHOUSE_POSTAGE" || propOptionType == "WAREHOUSE_SPLIT_WEIGHT")
                    {
                        value.Value = "*** ***";
                        value.SetAttr("value", propInValue["value"]);
                        value2.Value = string.Empty;
                    }
                    else if ("LONG_LIST" == propOptionType)
                    {
                        // LONG_LIST values are stored as a list and shown comma-joined, so [3, 7]
                        // appears as '3,7'.
                        value.Value = string.Join(",", ((List<object>)propInValue["value"]));
                        value2.Value = propInValue["value2"];
                    }
                    else if ("JSON" == propOptionType)
                    {
                        //这个模版就是一次性的，不存储值
                    }
                    else
                    {
                        value.Value = propInValue["value"];
                        value2.Value = propInValue["value2"];
                    }
                    // A saved entry means the option was enabled, so its check box is set.
                    tr.Child(0).SetState(ElementState.STATE_CHECKED);
                }
                else
                {
                    // For defaults, an array fills value and value2 from its first two items, a
                    // list is comma-joined into value, and anything else goes into value as it is.
                    object opDefaultValue = opt["default_value"];
                    if (opDefaultValue != null)
                    {
                        if (opDefaultValue is Array)
                        {
                            Array arr = (Array)opDefaultValue;
                            value.Value = arr.GetValue(0);
                            value2.Value = arr.GetValue(1);
                        }
                        else if (opDefaultValue is List<object>)
                        {
                            value.Value = string.Join(",", (List<object>)opDefaultValue);
                        }
                        else
                        {
                            value.Value = opDefaultValue;
                        }

                    }
                    // Optional options without a saved entry start with their editors disabled
                    // until the user checks the row.
                    if (!opt["require"].ToBool())
                    {
                        checkProp(tr, false);
                    }
                }


            }
        }

        /// <summary>
        /// Comparison keys are mapped to the labels shown in the property list; unknown keys give
        /// an empty string.
        /// </summary>
        private String CompareToName(String compare)
        {
            switch (compare)
            {
                case "EQUALS":
                    return "=";
                case "GREAT":
                    return ">";
                case "LESS":
                    return "<";
                case "GREAT_EQUALS":
                    return "> =";
                case "LESS_EQUALS":
                    return "< =";
                case "BETWEEN":
                    return "介于";
                case "CONTAIN":
                    return "包含";
                case "CONTAIN_ONLY":
                    return "仅包含";
                case "CLEAR_ALL":
                    return "全部清除";
                case "CLEAR_NONE":
                    return "全部不清除";
                case "CLEAR_ASSIGN":
                    return "清除指定策略集";
            }

            return string.Empty;
        }

        [MouseEvent("#prop_list td[expand]", (uint)MouseEvents.DOWN | 0x10000u)]
        void OnClickExpand(Element td, MouseArguments evt)
        {
            // Only presses on the cell's icon open the text editor.
            if (!evt.IsOnIcon)
            {
                return;
            }
            string val = td.StringValue;
            bool readonly_ = td.GetState(ElementState.STATE_READONLY);
            // Read-only cells open without a callback. Otherwise the callback writes the text
            // back, marks the cell changed and posts an edit-changed event, which OnPropChange
            // handles to store the value.
            Action<string> callback = null;
            if (!readonly_)
            {
                callback = (string msg) =>
                {
                    td.SetValue(msg);
                    td.SetAttr("changed");
                    td.PostEvent(BehaviorEvents.EDIT_VALUE_CHANGED);
                };
            }
            var expdParam = new ExpandEditDisplayParams()
            {
                Text = val,
                Readonly = readonly_,
                PersistPosition = true,
                Callback = callback
            };
            Element tr = td.Parent;
            string optionId = tr.Attr("option_id");
            // The shop_group option adds a hint to the editor about checking the group text.
            if (optionId == "shop_group")
            {
                expdParam.tip = "请确认分组输入无误且前后无多余空格";
            }

            // A visible popup is reloaded with the new cell's text instead of opening a second
            // one.
            if (remarkPopWindow != null && remarkPopWindow.IsVisible())
            {
                remarkPopWindow.Load(expdParam);
            }
            else
            {
                remarkPopWindow = this.MakeWindow<ExpandEditDisplayWindow, ExpandEditDisplayParams>(null, expdParam);
            }
        }


        [MouseDown("#prop_list td[more]")]
        void OnClickMore(Element td, MouseArguments evt)
        {
            // Only icon presses on the picker cell types listed below are handled.
            if (!evt.IsOnIcon)
            {
                return;
            }

            string type = td.Attr("type");
            if (type != "address" && type != "spec_list" && type != "suite_list" && type != "integral_suite" && type != "spec_num" && type != "json" && type != "suite_num" && type != "goods_list" && type != "goods_rank" && type != "warehouse_postage" && type != "warehouse_split_weight")
            {
                return;
            }

            Element element = td.Parent;
            string optionId = element.Attr("option_id");
            // Values are written straight into the current node's options, and the option entry is
            // created on first use.
            IDictionary<string, IDictionary<string, object>> options = elementOptions[currentElement];
            IDictionary<string, object> option;
            if (options.ContainsKey(optionId))
            {
                option = options[optionId];
            }
            else
            {
                option = new Dictionary<string, object>();
                options[optionId] = option;
            }

            // The stored value is a string whose format depends on the type: comma-separated ids,
            // a JSON array of [id, number] pairs, or a JSON object.
            string value = (string)option.GetValue("value");

            if (type.Equals("address"))
            {
                // Empty pieces are dropped, so '3,,5' gives 3 and 5. A non-numeric piece makes
                // int.Parse throw.
                string[] cityIds = value == null ? null : value.Split(new char[] { ',' },  StringSplitOptions.RemoveEmptyEntries);          
                List<AddressItem> selectedArea = new List<AddressItem>();
                if (cityIds != null)
                {
                    foreach (var cityId in cityIds)
                    {
                        selectedArea.Add(new AddressItem() { CityId = int.Parse(cityId) });

                    }
                }
                AreaSelectParams expd_param = new AreaSelectParams() { Title = "选择收件人地区", SelectedArea = selectedArea };

                // Only OK replaces the stored value. compare and value2 are blanked, and the cell
                // shows fixed text, or nothing when the selection is empty.
                if (this.DoModal<AreaSelectWindow, AreaSelectParams>(initParams: expd_param) == IDOK)
                {
                    var selected_citys = new List<int>();
                    foreach (var v in expd_param.SelectedArea)
                    {
                        selected_citys.Add(v.CityId);
                    }
                    option["compare"] = string.Empty;
                    option["value"] = string.Join(",", selected_citys);
                    option["value2"] = string.Empty;

                    td.SetValue(selected_citys.Count == 0 ? string.Empty : "*** ***");
                    td.SetAttr("value", option["value"]);
                }

            }
            else if (type.Equals("spec_list"))
            {
                string[] specIds = value == null ? null : value.Split(new char[] { ',' },  StringSplitOptions.RemoveEmptyEntries);
                List<int> selectSpecIds = new List<int>();
                if (specIds != null)
                {
                    foreach (var specId in specIds)
                    {
                        selectSpecIds.Add(int.Parse(specId));
                    }
                }
                GoodsSpecSelectParams specParams = new GoodsSpecSelectParams() { Multiple = true, SpecIds = selectSpecIds, AllowEmpty = true, IsFlowChart = true };
                if (this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(initParams: specParams) == IDOK)
                {
                    option["compare"] = string.Empty;
                    option["value"] = string.Join(",", specParams.SpecIds);
                    option["value2"] = string.Empty;
                    td.SetValue(specParams.SpecIds.Count == 0 ? string.Empty : "*** ***");
                    td.SetAttr("value", option["value"]);
                }
            }
            else if (type.Equals("spec_num"))
            {
                List<int> specIds = new List<int>();
                List<decimal> numbers = new List<decimal>();
                if (!string.IsNullOrEmpty(value))
                {
                    // spec_num values are JSON pairs, such as [[12,3]] for id 12 with number 3.
                    // Both parts are read as int.
                    List<object> parseValue = (List<object>)JSON.Decode(value);
                    foreach(List<object> item in parseValue)
                    {
                        specIds.Add((int)item[0]);
                        numbers.Add((int)item[1]);
                    }
                }
                GoodsSpecSelectParams specParams = new GoodsSpecSelectParams() { Multiple = true, WithNumber = true, SpecIds = specIds, Numbers = numbers };
                if (this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(initParams: specParams) == IDOK)
                {
                    List<object> strSave = new List<object>();
                    for (int i = 0; i < specParams.SpecIds.Count; i++)
                    {
                        int specId = specParams.SpecIds[i];
                        // Numbers returned by the picker are truncated to int when stored.
                        int num = (int)specParams.Numbers[i];
                        strSave.Add(new List<object>() { specId, num });
                    }
                    option["compare"] = string.Empty;
                    option["value"] = JSON.Stringify(strSave);
                    option["value2"] = string.Empty;
                    td.SetValue(specParams.SpecIds.Count == 0 ? string.Empty : "*** ***");
                    td.SetAttr("value", option["value"]);
                }
            }
            else if (type.Equals("json"))
            {
                // The template saved on the row by LoadProp lists the fields to edit. An entry
                // with id 'windows' names which dialog edits the values; without it, the generic
                // JSON dialog is used.
                List<object> template = (List<object>)JSON.Decode(element.Attr("template"));
                IDictionary<string, object> values = string.IsNullOrEmpty(value) ? null : (IDictionary<string, object>)JSON.Decode(value);
                string title = element.Child(0).Text;
                FlowChartJsonOptionParams optionParams = new FlowChartJsonOptionParams() { Title = title, Template = template, Values = values };
                string source = string.Empty;
                foreach (IDictionary<string, object> tem in template)
                {
                    if ((string)tem["id"] == "windows")
                    {
                        source = tem["value"].ToString();
                        break;
                    }
                }
                if (string.IsNullOrEmpty(source))
                {
                    if (this.DoModal<FlowChartJsonOptionWindow, FlowChartJsonOptionParams>(initParams: optionParams) == IDOK)
                    {
                        option["value"] = JSON.Stringify(optionParams.Values);
                        option["compare"] = string.Empty;
                        option["value2"] = string.Empty;
                    }
                }
                else if(source.Equals("LogisticsByWarehouseWindow"))
                {
                    if (this.DoModal<LogisticsByWarehouseWindow, FlowChartJsonOptionParams>(initParams: optionParams) == IDOK)
                    {
                        option["value"] = JSON.Stringify(optionParams.Values);
                        option["compare"] = string.Empty;
                        option["value2"] = string.Empty;
                    }
                }
                else if (source.Equals("LogisticsByShopWindow"))
                {
                    if (this.DoModal<LogisticsByShopWindow, FlowChartJsonOptionParams>(initParams: optionParams) == IDOK)
                    {
                        option["value"] = JSON.Stringify(optionParams.Values);
                        option["compare"] = string.Empty;
                        option["value2"] = string.Empty;
                    }
                }
            }
            else if (type.Equals("suite_list"))
            {
                string[] specIds = value == null ? null : value.Split(new char[] { ',' },  StringSplitOptions.RemoveEmptyEntries);
                List<int> selectSpecIds = new List<int>();
                if (specIds != null)
                {
                    foreach (string specId in specIds)
                    {
                        selectSpecIds.Add(int.Parse(specId));
                    }
                }
                // Suite pickers receive the stored ids as the preselection and return the chosen
                // suites, whose ids are joined with commas.
                GoodsSuiteSelectParams expdParam = new GoodsSuiteSelectParams() { Multiple = true, ShowSelectedSuite = true, SelectedSuiteIdList = selectSpecIds, type = 1 };
                if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(initParams: expdParam) == IDOK)
                {
                    List<int> suiteIds = new List<int>();
                    for (int i = 0; i < expdParam.SuiteInfoList.Count; i++)
                    {
                        suiteIds.Add(expdParam.SuiteInfoList[i].SuiteId);
                    }
                    option["compare"] = string.Empty;
                    option["value"] = string.Join(",", suiteIds);
                    option["value2"] = string.Empty;

                    td.SetValue(suiteIds.Count == 0 ? string.Empty : "*** ***");
                    td.SetAttr("value", option["value"]);
                }
            }
            else if (type.Equals("integral_suite"))
            {
                string[] specIds = value == null ? null : value.Split(new char[] { ',' },  StringSplitOptions.RemoveEmptyEntries);
                List<int> selectSpecIds = new List<int>();
                if (specIds != null)
                {
                    foreach (string specId in specIds)
                    {
                        selectSpecIds.Add(int.Parse(specId));
                    }
                }
                GoodsSuiteSelectParams suiteParams = new GoodsSuiteSelectParams() { Multiple = true, ShowSelectedSuite = true, SelectedSuiteIdList = selectSpecIds, type = 1 };
                if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(initParams: suiteParams) == IDOK)
                {
                    List<int> suiteIds = new List<int>();
                    for (int i = 0; i < suiteParams.SuiteInfoList.Count; i++)
                    {
                        suiteIds.Add(suiteParams.SuiteInfoList[i].SuiteId);
                    }
                    option["compare"] = string.Empty;
                    option["value"] = string.Join(",", suiteIds);
                    option["value2"] = string.Empty;
                    td.SetValue(suiteIds.Count == 0 ? string.Empty : "*** ***");
                    td.SetAttr("value", option["value"]);
                }

            }
            else if (type.Equals("suite_num"))
            {
                List<int> selectSpecIds = new List<int>();
                List<decimal> numbers = new List<decimal>();
                if (!string.IsNullOrEmpty(value))
                {
                    List<object> parseValue = (List<object>)JSON.Decode(value);
                    foreach(List<object> item in parseValue)
                    {
                        selectSpecIds.Add((int)item[0]);
                        numbers.Add((int)item[1]);
                    }
                }
                // suite_num works like spec_num but through the suite picker: stored pairs seed
                // the selection and numbers, and the chosen pairs are saved as a JSON array.
                GoodsSuiteSelectParams suiteParams = new GoodsSuiteSelectParams() { Multiple = true, ShowSelectedSuite = true, SelectedSuiteIdList = selectSpecIds, type = 1, WithNumber = true, Numbers = numbers };
                if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(initParams: suiteParams) == IDOK)
                {
                    List<object> strSave = new List<object>();
                    for (int i = 0; i < suiteParams.SuiteInfoList.Count; i++)
                    {
                        int suiteId = suiteParams.SuiteInfoList[i].SuiteId;
                        int num = (int)suiteParams.Numbers[i];
                        strSave.Add(new List<object>() { suiteId, num });
                    }
                    option["compare"] = string.Empty;
                    option["value"] = JSON.Stringify(strSave);
                    option["value2"] = string.Empty;
                    td.SetValue(suiteParams.SuiteInfoList.Count == 0 ? string.Empty : "*** ***");
                    td.SetAttr("value", option["value"]);
                }
            }
            else if (type.Equals("goods_list"))
            {
                // Goods ids are stored comma-separated and passed as the preselection. An empty
                // result is allowed and clears the display.
                string[] goodsIds = value == null ? null : value.Split(new char[] { ',' },  StringSplitOptions.RemoveEmptyEntries);
                List<int> selectGoodsIds = new List<int>();
                if (goodsIds != null)
                {
                    foreach (var goodsId in goodsIds)
                    {
                        selectGoodsIds.Add(int.Parse(goodsId));
                    }
                }
                GoodsGoodsSelectParams goodsParams = new GoodsGoodsSelectParams() { Multiple = true, GoodsIds = selectGoodsIds, AllowEmpty = true, IsFlowChart = true };
                if (this.DoModal<GoodsGoodsSelectWindow, GoodsGoodsSelectParams>(initParams: goodsParams) == IDOK)
                {
                    option["compare"] = string.Empty;
                    option["value"] = string.Join(",", goodsParams.GoodsIds);
                    option["value2"] = string.Empty;
                    td.SetValue(goodsParams.GoodsIds.Count == 0 ? string.Empty : "*** ***");
                    td.SetAttr("value", option["value"]);
                }
            }
            else if (type.Equals("goods_rank"))
            {
                // The rank, postage and weight-split dialogs take the stored string and return the
                // new string, which is saved as is.
                GoodsRankParams data = new GoodsRankParams { countStr = value };
                if (this.DoModal<GoodsRankWindow, GoodsRankParams>(initParams: data) == IDOK)
                {
                    option["compare"] = string.Empty;
                    option["value"] = data.countStr;
                    option["value2"] = string.Empty;
                    td.SetAttr("value", option["value"]);
                }
            }
            else if (type.Equals("warehouse_postage"))
            {
                GoodsWarehousePostageParams data = new GoodsWarehousePostageParams { str = value };
                if (this.DoModal<GoodsWarehousePostageWindow, GoodsWarehousePostageParams>(initParams: data) == IDOK)
                {
                    option["compare"] = string.Empty;
                    option["value"] = data.str;
                    option["value2"] = string.Empty;
                    td.SetAttr("value", option["value"]);
                    td.SetValue(data.str == string.Empty ? string.Empty : "*** ***");
                }
            }
            else if (type.Equals("warehouse_split_weight"))
            {
                LogisticsWeightSplitWindowParams param = new LogisticsWeightSplitWindowParams() { str = value };
                if (this.DoModal<LogisticsWeightSplitWindow, LogisticsWeightSplitWindowParams>(initParams: param) == IDOK)
                {
                    option["compare"] = string.Empty;
                    option["value"] = param.str;
                    option["value2"] = string.Empty;
                    td.SetAttr("value", option["value"]);
                    td.SetValue(param.str == string.Empty ? string.Empty : "*** ***");
                }
            }
        }


        [EditValueChanged("#prop_list td")]
        [ButtonStateChanged("#prop_list td")]
        [SelectChanged("#prop_list td")]
        private void OnPropChange(Element e)
        {
            IDictionary<string, object> item = this.elementMap[currentElement];
            Element tr = e.Parent;
            // The row's check box decides what happens. When checked, the row's current inputs are
            // stored; when unchecked, the option is removed entirely so it is neither saved nor
            // shown as set.
            bool check = tr.Child(0).BoolValue;
            checkProp(tr, check);

            //保存节点对应的属性值
            IDictionary<string, IDictionary<string, object>> options = this.elementOptions[currentElement];
            string optionId = tr.Attr("option_id");
            //勾选状态改变
            if (check)
            {
                IDictionary<string, object> option;

                if (options.ContainsKey(optionId))
                {
                    option = options[optionId];
                }
                else
                {
                    option = new Dictionary<string, object>();
                    options[optionId] = option;
                }

                Element tdValue = tr.Child(3);
                // Picker cells keep their real value in the value attribute. If that attribute is
                // absent, the value already stored by OnClickMore is kept.
                string type = tdValue.Attr("type");
                if (type == "address" || type == "spec_list" || type == "suite_list" || type == "integral_suite" || type == "goods_list" || type == "spec_num" || type == "suite_num"
                    || type == "warehouse_postage" || type == "warehouse_split_weight" || type == "json" || type == "goods_rank")
                {
                    option["compare"] = string.Empty;
                    option["value"] = tdValue.Attr("value") ?? option.GetValue("value");
                    option["value2"] = string.Empty;
                }
                else
                {
                    option["compare"] = tr.Child(2).Value;
                    // LONG_LIST dropdowns hold comma-separated ids that are stored as a list of
                    // longs, so '3,7' becomes [3, 7].
                    if (type == "dropdown" && tdValue.Test("[str_select]"))
                    {//long类型
                        List<object> ids = new List<object>();
                        string[] value = tdValue.StringValue.Split(',');
                        foreach (string id in value)
                        {
                            ids.Add(id.ToLong());
                        }
                        option["value"] = ids;
                    }
                    else
                    {
                        option["value"] = tdValue.Value;
                    }
                    option["value2"] = tr.Child(4).Value;
                }
            }
            else
            {
                options.Remove(optionId);
            }


            // The node's text is recomputed later, on the next selection change, through
            // RefreshDisplayName.
            elementToRefresh = currentElement;


            SetDirty(true);
        }
        private void RefreshDisplayName()
        {
            // The pending refresh is applied once and then cleared. The start node and nodes
            // missing from either map are skipped.
            if (elementToRefresh == null)
            {
                return;
            }

            if (elementToRefresh == startElement) {
                elementToRefresh = null;
                return;
            }

            IDictionary<string, object> item;

            if (!this.elementMap.TryGetValue(elementToRefresh, out item))
            {
                return;
            }

            IDictionary<string, IDictionary<string, object>> options;

            if (!this.elementOptions.TryGetValue(elementToRefresh, out options))
            {
                return;
            }

            // The first argument is item_id from the metadata, an empty string when absent, and it
            // decides whether a number prefix is shown. The ids sent to the server come from the
            // element's data, 0 when unset.
            RefreshDisplayName(item.GetValue("item_id", string.Empty).ToString(), elementToRefresh.GetData("strategy_id", 0), elementToRefresh.GetData("item_id", 0), (string)(item["class_name"]), options, elementToRefresh);
            elementToRefresh = null;
        }
        private void RefreshDisplayName(string itemID, int strategyId,int itemId, string className,  IDictionary<string, IDictionary<string, object>> options, Element elementToRefresh)
        {
            /*指针指向的Class和Option发生变化，加载文本*/
            string displayName = (string)DB.Call("setting.strategy.Strategy.getDisplayName", strategyId, itemId, className, options);
            // The server composes the text from the node's class and option values. When an
            // item_id is known, the text gets a number prefix, such as the prefix followed by 5
            // for item 5.
            if (itemID != string.Empty) {
                displayName = "编号"+itemId + " " + displayName;
            }
            elementToRefresh.Q("text").SetText(displayName);
        }
        private void checkProp(Element tr, bool check)
        {
            // Unchecking disables the name, comparison and both value cells. The check box itself
            // stays usable so the row can be enabled again.
            tr.Child(1).ChangeState(!check, ElementState.STATE_DISABLED);
            tr.Child(2).ChangeState(!check, ElementState.STATE_DISABLED);
            tr.Child(3).ChangeState(!check, ElementState.STATE_DISABLED);
            tr.Child(4).ChangeState(!check, ElementState.STATE_DISABLED);
        }

        [Click(".sprite")]
        private void OnClickSprite(Element e)
        {
            // The full class name chosen here is read by OnNewItem when the node is placed.
            className = e.Attr("class_name");

            StartNewItem();
        }

        [Click("#btn_line")]
        private void OnClickLine()
        {
            // Direct lines are stored with positive targets when packing.
            StartConnect(false);
        }

        [Click("#btn_fold")]
        private void OnClickFold()
        {
            // Zigzag lines are stored with negative targets when packing, and LoadChartConnections
            // redraws them as zigzags.
            StartConnect(true);
        }

        [Click("#btn_select")]
        private void OnClickSelect()
        {
            StartSelect();
        }

        [Click("#btn_delete")]
        private void OnClickDelete()
        {
            DeleteSelected();
        }

        protected override bool CanItemDeleted(Element item)
        {
            // Start and end cannot be deleted. Deleting any other node also drops its metadata and
            // options, so packing no longer includes it.
            if (item == startElement || item == endElement)
            {
                return false;
            }
            elementMap.Remove(item);
            elementOptions.Remove(item);
            return true;
        }

        [Command("#mnu_item_edit")]
        private void itemEdit()
        {
            Element FlowChartElement = itemChecked;
            if (FlowChartElement == null)
            {
                Alert("请选中流程图的模块!");
                return;
            }
            // item_id 1 and 2 belong to the start and end nodes as loaded from a saved chart.
            if (FlowChartElement.GetData("item_id", 0) == 1 || FlowChartElement.GetData("item_id", 0) == 2)
            {
                Alert("开始和结束不能修改");
                return;
            }
            // The title is the node text before the first colon and the first carriage return, so
            // 'Name: note\r...' gives 'Name'.
            string heighTitle = FlowChartElement.StringValue.Split(':')[0].Split('\r')[0];
            var input = new TextInput()
            {
                Title = "摘要（最多输入30个字）",
                MaxLength = 30,
                heighTitle = heighTitle,
                Value = FlowChartElement.GetData("describe", string.Empty),
                Wide = true,
            };
            if (this.DoModal<AbstractInputWindow, InputField[]>(initParams: new InputField[] { input }) != IDOK)
            {
                FlowChartElement.SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED);
                return;
            }
            string newDescribe = input.Value.Trim();
            FlowChartElement.SetData("describe", newDescribe);
            // Saved items, with a nonzero item_id, update their summary on the server and then
            // redraw their text from it. Unsaved ones only show the title and summary locally.
            if (FlowChartElement.GetData("item_id", 0) != 0)
            {
                DB.Call("setting.strategy.Strategy.updateItemDescribe", FlowChartElement.GetData("strategy_id", 0), FlowChartElement.GetData("item_id", 0), newDescribe);
                elementToRefresh = FlowChartElement;
                RefreshDisplayName();
            }
            else
            {
                FlowChartElement.Q("text").SetText(heighTitle + ": " + newDescribe);
            }
            Alert("修改成功");
            FlowChartElement.SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED);
        }
        [Command("#mnu_return_description")]
        private void itemReturnDescription()
        {
            Element FlowChartElement = itemChecked;
            if (FlowChartElement == null)
            {
                Alert("请选中流程图的模块!");
                return;
            }
            // The summary is cleared both on the server and in the node's data, and then the node
            // text is redrawn.
            DB.Call("setting.strategy.Strategy.cleanItemDescribe", FlowChartElement.GetData("strategy_id", 0), FlowChartElement.GetData("item_id", 0));
            FlowChartElement.SetData("describe", string.Empty);
            elementToRefresh = FlowChartElement;
            RefreshDisplayName();
            Alert("恢复成功");
            FlowChartElement.SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED);
        }
        /**
         * 保存操作
         */
        [Click("#btn_save")]
        private void OnClickSave()
        {
            // PackChart builds the save payload. The save then asks for a flow name, prefilled
            // from the current version's strategy_name.
            List<IDictionary<string, object>> itemList = PackChart();

            if (itemList != null)
            {
                Element option = Q("#version_list option:current");
                string strategyName = string.Empty;
                if (option != null)
                {
                    strategyName = option.Attr("strategy_name");
                }
                TextInput input = new TextInput()
                {
                    Title = "流程名称",
                    Value = strategyName,
                    AllowEmpty = true,
                    Trim = true,
                    MaxLength = 100
                };
                if (this.DoModal<TextInputWindow, InputField[]>(initParams: new InputField[] { input }) != IDOK)
                {
                    return;
                }
                // After saving, the new version is not enabled: status returns to 0, the enable
                // button is enabled, and the version list is refreshed and set to 0. The chart
                // then reloads from the server.
                DB.Call("setting.strategy.Strategy.update", args, input.Value, itemList);

                //保存后父页面需要退出编辑状态
                SetDirty(false);

                //SHOW:更新界面（方案下拉框的内容等），加载服务器端的数据
                status = 0;
                Q("#btn_enable").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);  //未启用状态（标记为0）

                //默认选中第一个
                var el = Q("#version_list");
                el.DbRefresh();
                el.Value = 0;

                Alert("保存成功! 如需立即生效,请点击启用");

                LoadStrategy(status);
                //清除属性
                propList.ListViewClear();
            }
            StartSelect();
        }


        [SelectChanged("#version_list")]
        private void OnVersionListChange(Element el)
        {
            var option = el.Q("option:checked");
            // The option's status is passed to LoadStrategy, which fetches that version and resets
            // the zoom.
            int status = option.AttrInt("status", 0);

            StartSelect();
            LoadStrategy(status);
            //清除属性
            propList.ListViewClear();
        }

        [Click("#btn_enable")]
        private void OnClickEnable()
        {
            // Only a saved version with status 0, meaning not yet enabled, can be enabled, and
            // only after confirmation.
            if (IsDirty() || status != 0)
            {
                Alert("策略修改还未保存,请先保存");
                return;
            }
            if (!Confirm("确定启用该策略?"))
            {
                return;
            }
            DB.Call("setting.strategy.Strategy.enable", args, status);


            status = 1;
            Q("#btn_enable").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);
            Q("#version_list").DbRefresh();
            Alert("启用成功");


        }
        [Click("#btn_delay_enable")]
        private void OnClickDelayEnable()
        {
            if (IsDirty())
            {
                Alert("策略修改还未保存,请先保存");
                return;
            }
            var flowChartmgrParam = new FlowChartDelayMgrParam();
            flowChartmgrParam.Type = args;
            // The version list's integer value is passed as the strategy id of the delayed-enable
            // window.
            flowChartmgrParam.StrategyId = Q("#version_list").IntegerValue;
            this.DoModal<FlowChartDelayMgrWindow, FlowChartDelayMgrParam>(initParams: flowChartmgrParam);
        }


        /// <summary>
        /// 获取连接线末端指向的元素ID
        /// </summary>
        /// <param name="element2Id"></param>
        /// <param name="toElement"></param>
        /// <param name="zigzag"></param>
        /// <returns></returns>
        private int? GetLinkId(Dictionary<Element, int> element2Id, Element toElement, bool zigzag)
        {
            // Nodes numbered during packing return their id. Start and end fall back to 1 and 2,
            // and anything else to 0. A zigzag line negates the result, so a zigzag into the end
            // node gives -2.
            if (element2Id.ContainsKey(toElement))
            {

                int id = element2Id[toElement];

                if (zigzag)
                {
                    id = -id;
                }
                return id;

            }
            else
            {
                if (toElement == this.endElement)
                {

                    return zigzag ? -2 : 2;
                }
                else if (toElement == this.startElement)
                {
                    return zigzag ? -1 : 1;
                }
                else
                {
                    return 0;
                }
            }
        }
        private Element GetLeftConnector(Element element)
        {
            // Connectors are divs with a p attribute plus l, r or b for their side. Each lookup
            // returns null when the node has no such connector.
            Element result = element.Q("div[p][l]");

            return result;
        }
        private Element GetRightConnector(Element element)
        {
            return element.Q("div[p][r]");
        }
        private Element GetBottomConnector(Element element)
        {
            return element.Q("div[p][b]");
        }



        /// <summary>
        /// 打包流程图，连线信息
        /// @id 策略项中的唯一id
        /// @class_name 类名
        /// links 从该项的左、右、下三个方向的出口，进入下一个路由项的id
        /// describe 摘要
        /// position [left,top,width,height]
        /// options {optionIdx:{optionAttr:optionValue}} 对应配置项的属性值
        /// </summary>
        /// <returns></returns>
        private List<IDictionary<string, object>> PackChart()
        {

            // Ids start at 3 in elementOptions order, as in TmpPackChart, so nodes removed by
            // CanItemDeleted are left out.
            Dictionary<Element, int> element2Id = new Dictionary<Element, int>();
            int id = 3; //保留id=1给开始元素
            Dictionary<int, IDictionary<string, IDictionary<string, object>>> target_list = new Dictionary<int, IDictionary<string, IDictionary<string, object>>>();
            foreach (var item in elementOptions)
            {
                element2Id[item.Key] = id;
                target_list[id] = item.Value;
                id++;
            }

            List<IDictionary<string, object>> itemList = new List<IDictionary<string, object>>();

            //现在转化数据
            RECT startPos = GetPreciseLocation(startElement, ElementAreas.CONTAINER_RELATIVE, true);
            // Save rows use id and a links array instead of success_to and fail_to, and options
            // stay dictionaries instead of JSON strings.
            IDictionary<string, object> chartItem = new Dictionary<string, object>(){
                {"id", 1},
                {"class_name", string.Empty},
                {"position", new int[]{ startPos.Left*10/(this.oldMagnification+5),startPos.Top*10/(this.oldMagnification+5),startPos.Width*10/(this.oldMagnification+5),startPos.Height*10/(this.oldMagnification+5)}},
                {"options", elementOptions[startElement]}
            };
            bool zigzag;
            int? startToId = null;
            Element anotherItem = this.GetConnectorToItem(this.GetBottomConnector(startElement), out zigzag);
            if (anotherItem != null)
            {
                startToId = this.GetLinkId(element2Id, anotherItem, zigzag);
            }
            chartItem["links"] = new int?[]
            {                    
                startToId
            };
            itemList.Add(chartItem);


            //数据处理
            foreach (var item in elementOptions)
            {
    
                Element element = item.Key;
                if (element == startElement)
                {
                    continue; //已经添加到itemList中
                }

                int stepId = element2Id[element];

                //SHOW:left:91px;top:312px;width:100px;height:46px;
                RECT stepPos = GetPreciseLocation(element, ElementAreas.CONTAINER_RELATIVE, false);
                chartItem = new Dictionary<string, object>(){
                    {"id", stepId},
                    {"class_name", elementMap[element]["class_name"]},
                    {"position", new int[]{ stepPos.Left*10/(this.oldMagnification+5),stepPos.Top*10/(this.oldMagnification+5),stepPos.Width*10/(this.oldMagnification+5),stepPos.Height*10/(this.oldMagnification+5)}},
                    {"options", item.Value},
                    {"describe", element.GetData("describe", string.Empty)}
                };
                // Decision links list the left exit's target first and the right exit's second.
                // Other nodes have a single bottom link, and a missing line gives a null entry.
                if (element.AttrExists("decision"))
                {
                    anotherItem = GetLeftConnector(element);
                    anotherItem = GetConnectorToItem(anotherItem, out zigzag);
                    int? falseToId = null;
                    if (anotherItem != null)
                    {
                        falseToId = this.GetLinkId(element2Id, anotherItem, zigzag);

                    }
                    anotherItem = GetRightConnector(element);
                    anotherItem = GetConnectorToItem(anotherItem, out zigzag);
                    int? trueToId = null;
                    if (anotherItem != null)
                    {
                        trueToId = this.GetLinkId(element2Id, anotherItem, zigzag);

                    }
                    chartItem["links"] = new int?[]
                    {
                        falseToId,
                        trueToId
                    };
                }
                else
                {
                    anotherItem = GetBottomConnector(element);
                    if (anotherItem == null)
                    { //新加方块处于编辑状态时可能会出现
                        continue;
                    }
                    anotherItem = this.GetConnectorToItem(anotherItem, out zigzag);
                    int? toId = null;
                    if (anotherItem != null)
                    {
                        toId = this.GetLinkId(element2Id, anotherItem, zigzag);

                    }
                    chartItem["links"] = new int?[]{toId};
                
                }


                itemList.Add(chartItem);
            }

            RECT endPos = GetPreciseLocation(endElement, ElementAreas.CONTAINER_RELATIVE, true);
            chartItem = new Dictionary<string, object>(){
                {"id", 2},
                {"class_name", string.Empty},  //结束快添加个假的类名以免服务器报错
                {"position", new int[]{endPos.Left*10/(this.oldMagnification+5),endPos.Top*10/(this.oldMagnification+5),endPos.Width*10/(this.oldMagnification+5),endPos.Height*10/(this.oldMagnification+5)}},
                {"options", null}
            };
            itemList.Add(chartItem);
            return itemList;
        }

        private RECT GetPreciseLocation(Element el, ElementAreas area, bool startOrEnd)
        {
            RECT pos = el.GetLocation(area);
            // For start, end and decision nodes, inline style values are parsed by dropping the
            // last two characters, so '450px' gives 450. Other nodes use the rendered location.
            // Without an inline height, the rendered height is kept.
            if (startOrEnd || el.AttrExists("decision"))
            {
                pos.Left = Int32.Parse(el.StyleAttr("left").Substring(0, el.StyleAttr("left").Length - 2));
                pos.Top = Int32.Parse(el.StyleAttr("top").Substring(0, el.StyleAttr("top").Length - 2));
                pos.Width = Int32.Parse(el.StyleAttr("width").Substring(0, el.StyleAttr("width").Length - 2));
                if (!string.IsNullOrEmpty(el.StyleAttr("height")))
                {
                    pos.Height = Int32.Parse(el.StyleAttr("height").Substring(0, el.StyleAttr("height").Length - 2));
                }
            }
            return pos;
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // The search window calls flowChartSearch back with a search type and the text typed.
            searchWin = FlowChartSearchWindow.Show(this, args, new OnFlowChartSearch(this.flowChartSearch));
        }

        [KeyDown("#panel")]
        private bool KeyDownTradeList(Element e, KeyArguments evt)
        {
            // The handler returns false for every key except Alt with key code 70.
            if (evt.KeyCode != 70 || evt.AltState != 1)
            { //alt + F
                return false;
            }
            OnClickSearch();
            return true;
        }

        /// <summary>
        /// These search type codes arrive as flowChartSearch's type argument.
        /// </summary>
        private const int SEARCH_TYPE_NULL = 0;
        private const int SEARCH_TYPE_DESCRIPTION = 1;
        private const int SEARCH_TYPE_CLASS = 2;
        private const int SEARCH_TYPE_PARAM = 3;
        private const int SEARCH_TYPE_LOGISTICS = 4;
        private const int SEARCH_TYPE_SHOP = 5;
        private const int SEARCH_TYPE_WAREHOUSE = 6;
        private const int SEARCH_TYPE_PICK_GROUP = 7;

        private void flowChartSearch(int type, string search) {
            // Matching nodes are collected into elList. The final call marks them and unmarks all
            // others, so an empty search text clears the highlighting.
            var elList = new List<Element>();

            if (string.IsNullOrEmpty(search))
            {
                type = SEARCH_TYPE_NULL;
            }

            switch (type)
            {
                case SEARCH_TYPE_NULL:
                //清除
                break;
                case SEARCH_TYPE_DESCRIPTION:
                foreach (var el in this.elementMap.Keys) {
                    // Description search compares each node's first child text with the search
                    // text, ignoring case.
                    var elText = el.Q(":first-child").Text;
                    if (elText.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        elList.Add(el);
                    }
                }
                break;
                case SEARCH_TYPE_CLASS:
                // Class search matches the text against palette sprite names and then highlights
                // the nodes of the matching classes.
                var sprites = this.A("#list div[class_name]");
                var classNames = new List<string>();
                foreach (var elSprite in sprites)
                {
                    var text = elSprite.Text;
                    if (text.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    var clsName = elSprite.Attr("class_name");
                    if (clsName != string.Empty)
                    {
                        classNames.Add(clsName);
                    }
                }
                foreach (var item in this.elementMap) {
                    var clsName = (string)item.Value.GetValue("class_name", string.Empty);
                    if (clsName == string.Empty)
                    {
                        continue;
                    }
                    if (classNames.Contains(clsName))
                    {
                        elList.Add(item.Key);
                    }
                }
                break;
                case SEARCH_TYPE_PARAM:
                // Parameter search first gathers every spec and goods id the nodes reference and
                // merges class metadata into freshly loaded nodes. It also notes classes with a
                // config window. The server then resolves which ids and classes match the text.
                var specIds = new HashSet<int>();
                var goodsIds = new HashSet<int>();
                var classWithUi = new HashSet<string>();
                foreach(var item in this.elementMap) {
                    var itemData = item.Value;
                    if (itemData == null) {
                        continue;
                    }
                    var clsName = (string)itemData.GetValue("class_name", string.Empty); 
                    if (clsName == string.Empty) {
                        continue;
                    }
                    var sysItemData = this.getDictItem(clsName);
                    if (itemData.Count == 2)
                    {
                        foreach (var sysData in sysItemData)
                        {
                            itemData[sysData.Key] = sysData.Value;
                        }
                    }

                    var options = itemData.GetValue("options") == null ? new List<object>() : (List<object>)itemData.GetValue("options");
                    var optionValues = this.elementOptions[item.Key];

                    foreach (IDictionary<string, object> option in options){
                         var optionType = (string)option["type"];
                        if(optionType != "SPEC_LIST" && optionType != "SPEC_NUM" && optionType != "GOODS_LIST") {
                            continue;
                        }
                        var optionValue = optionValues == null ? null : optionValues.GetValue((string)option["id"]);
                        if(optionValue == null || !optionValue.ContainsKey("value")) {
                            continue;
                        }
                        var strValue = (string)optionValue["value"];
                        if(string.IsNullOrEmpty(strValue)) {
                            continue;
                        }
                        switch (optionType)
                        {
                            //规格，格式如1,2,3
                            case "SPEC_LIST":
                            foreach(var specId in strValue.Split(',')) {
                                specIds.Add(specId.ToInteger());
                            }
                            break;
                            //规格，格式[[specId(int),num(int)],...]
                            case "SPEC_NUM":
                            var specNumValues = (List<object>)JSON.Decode(strValue);
                            foreach(List<object> specNumValue in specNumValues) {
                                specIds.Add((int)specNumValue[0]);
                            }
                            break;
                            //商品，格式如1,2,3
                            case "GOODS_LIST":
                            foreach(var goodsId in strValue.Split(',')) {
                                goodsIds.Add(goodsId.ToInteger());
                            }
                            break;
                        }
                    }
                    if (string.IsNullOrEmpty((string)sysItemData["config_ui"])) {
                        continue;
                    }
                    classWithUi.Add(clsName);

                }
                // The id lookup returns a map whose keys are spec ids as strings; goods ids are
                // compared against its values instead.
                var specAndGoodsIdToName = specIds.Count > 0 || goodsIds.Count > 0 ? (IDictionary<string, object>) DB.Call("setting.strategy.Strategy.queryIdByGoodsName", search, specIds, goodsIds ) : new Dictionary<string, object>();
                var classNameToMatch = classWithUi.Count > 0 ? (List<object>)DB.Call("setting.strategy.Strategy.searchClassNameByGoodsName", search, classWithUi) : new List<object>();
                if ((specAndGoodsIdToName == null || specAndGoodsIdToName.Count == 0) && (classNameToMatch == null || classNameToMatch.Count == 0))
                {
                    break;
                }
                
                foreach (var item in this.elementMap) {
                    var itemData = item.Value;
                    if (itemData == null) {
                        continue;
                    }
                    var clsName = (string)itemData.GetValue("class_name", string.Empty); 
                    if (clsName == string.Empty) {
                        continue;
                    }
                    // A node matches when its class matched or any id it references matched. goTo
                    // stops checking further options after the first hit.
                    if (classNameToMatch.Contains(clsName))
                    {
                        elList.Add(item.Key);
                        continue;
                    }
                    var options = itemData.GetValue("options") == null ? new List<object>() : (List<object>)itemData.GetValue("options");
                    var optionValues = this.elementOptions[item.Key];
                    bool goTo = false;
                    foreach (IDictionary<string, object> option in options){
                        if (goTo) {
                            break;
                        }
                         var optionType = (string)option["type"];
                        if(optionType != "SPEC_LIST" && optionType != "SPEC_NUM" && optionType != "GOODS_LIST") {
                            continue;
                        }
                        var optionValue = optionValues == null ? null : optionValues.GetValue((string)option["id"]);
                        if(optionValue == null || !optionValue.ContainsKey("value")) {
                            continue;
                        }
                        var strValue = (string)optionValue["value"];
                        if(string.IsNullOrEmpty(strValue)) {
                            continue;
                        }
                        switch (optionType)
                        {
                            //规格，格式如1,2,3
                            case "SPEC_LIST":
                            foreach(var specId in strValue.Split(',')) {
                                if (specAndGoodsIdToName.ContainsKey(specId)) {
                                    elList.Add(item.Key);
                                    goTo = true;
                                    break;
                                }
                            }
                            break;
                            //规格，格式[[specId(int),num(int)],...]
                            case "SPEC_NUM":
                            var specNumValues = (List<object>)JSON.Decode(strValue);
                            
                            foreach(List<object> specNumValue in specNumValues) {
                                var specId = (int)specNumValue[0];
                                if (specAndGoodsIdToName.ContainsKey(specId.ToString())) {
                                    elList.Add(item.Key);
                                    goTo = true;
                                    break;
                                }
                            }
                            break;
                            //商品，格式如1,2,3
                            case "GOODS_LIST":
                            foreach(var goodsId in strValue.Split(',')) {
                                if (specAndGoodsIdToName.Values.Contains(goodsId)) {
                                    elList.Add(item.Key);
                                    goTo = true;
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
                break;
                case SEARCH_TYPE_LOGISTICS:
                // Logistics names are loaded once and cached. Add throws if two rows share the
                // same name.
                if (this.logisticsNameToId == null) {
                    this.logisticsNameToId = new Dictionary<string, int>();
                    var logisticsRows = DB.Rows("setting.Logistics.salesAllNew");
                    foreach (var row in logisticsRows) {
                        logisticsNameToId.Add((string)row["logistics_name"], (int)row["logistics_id"]);
                    }
                }
                var logisticsIds = this.flowChartSearchFindId(logisticsNameToId, search);
                var classWithUis = new HashSet<string>();
                foreach(var item in this.elementMap) {
                    var itemData = item.Value;
                    if (itemData == null) {
                        continue;
                    }
                    var clsName = (string)itemData.GetValue("class_name", string.Empty); 
                    if (clsName == string.Empty) {
                        continue;
                    }
                    var sysItemData = this.getDictItem(clsName);
                    if (itemData.Count == 2)
                    {
                        foreach (var sysData in sysItemData)
                        {
                            itemData[sysData.Key] = sysData.Value;
                        }
                    }

                    var options = itemData.GetValue("options") == null ? new List<object>() : (List<object>)itemData.GetValue("options");
                    var optionValues = this.elementOptions[item.Key];
                    bool goTo = false;
                    foreach (IDictionary<string, object> option in options){
                        if(goTo) {
                            break;
                        }

                        var optionType = (string)option["type"];
                        var id = (string)option["id"];
                        // Only options with id logistics_id, logistics or wms_logistics, or JSON
                        // options of two specific logistics strategy classes, are inspected.
                        if ((optionType != "JSON" || clsName != "com.valleria.erp.service.sales.delivery.strategy.logistics.LogisticsByWarehouse") 
                        && (optionType != "JSON" || clsName != "com.valleria.erp.service.sales.delivery.strategy.logistics.LogisticsByShop")
                        && (id != "logistics_id" && id != "logistics" && id != "wms_logistics")) {
                            continue;
                        }
                        var optionValue = optionValues == null ? null : optionValues.GetValue(id);
                        if(optionValue == null || !optionValue.ContainsKey("value")) {
                            continue;
                        }
                        // List values match on any id. JSON values are objects whose values are
                        // logistics ids. Other types hold one int.
                        if(optionType == "INTEGER_LIST") {
                            if (this.flowChartSearchList(optionValue["value"], logisticsIds)) {
                                elList.Add(item.Key);
                                goTo = true;
                            }
                        } else if (optionType == "JSON"){
                            var strValue = (string)optionValue.GetValue("value", null);
                            if(string.IsNullOrEmpty(strValue)) {
                                continue;
                            }
                            var decode = (IDictionary<string, object>)JSON.Decode(strValue);
                            foreach (var objValue in decode) {
                                if (!logisticsIds.Contains(objValue.Value.ToInteger())) {
                                    continue;
                                }
                                elList.Add(item.Key);
                                goTo = true;
                                break;
                            }
                        }else {
                            int optionIntV = (int)optionValue.GetValue("value", 0);
                            if (!logisticsIds.Contains(optionIntV)) {
                                // For a single-int option that does not match, the remaining
                                // options of the node are skipped.
                                break;
                            }
                            elList.Add(item.Key);
                            goTo = true;
                        }
                        if (goTo)
                        {
                            break;
                        }
                    }
                    // Unmatched nodes whose class has a config window are sent to the server for a
                    // search by logistics name.
                    if (goTo)
                    {
                        continue;
                    }
                    if (string.IsNullOrEmpty((string)sysItemData["config_ui"])) {
                        continue;
                    }
                    classWithUis.Add(clsName);
                }

                var classNamesByLogisticsName = classWithUis.Count > 0 ? (List<object>)DB.Call("setting.strategy.Strategy.searchClassNameByLogisticsName", search, classWithUis) : new List<object>();
                if (classNamesByLogisticsName == null || classNamesByLogisticsName.Count == 0)
                {
                    break;
                }
                
                foreach (var item in this.elementMap) {
                    var itemData = item.Value;
                    if (itemData == null) {
                        continue;
                    }
                    var clsName = (string)itemData.GetValue("class_name", string.Empty);
                    if (clsName != string.Empty && classNamesByLogisticsName.Contains(clsName))
                    {
                        elList.Add(item.Key);
                    }
                }
                break;
                case SEARCH_TYPE_SHOP:
                // Shop search follows the logistics pattern with shop_id and shop options, but
                // JSON objects are matched by their keys instead of their values.
                if (shopNameToId == null)
                {
                    shopNameToId = new Dictionary<string, int>();
                    var shopRows = DB.Rows("setting.Shop.all");
                    foreach (var row in shopRows)
                    {
                        shopNameToId.Add((string)row["shop_name"], (int)row["shop_id"]);
                    }
                }
                var shopIds = this.flowChartSearchFindId(shopNameToId, search);
                var classShopWithUis = new HashSet<string>();
                foreach (var item in this.elementMap)
                {
                    var itemData = item.Value;
                    if (itemData == null)
                    {
                        continue;
                    }
                    var clsName = (string)itemData.GetValue("class_name", string.Empty);
                    if (clsName == string.Empty)
                    {
                        continue;
                    }
                    var sysItemData = this.getDictItem(clsName);
                    if (itemData.Count == 2)
                    {
                        foreach (var sysData in sysItemData)
                        {
                            itemData[sysData.Key] = sysData.Value;
                        }
                    }

                    var options = itemData.GetValue("options") == null ? new List<object>() : (List<object>)itemData.GetValue("options");
                    var optionValues = this.elementOptions[item.Key];
                    bool goTo = false;
                    foreach (IDictionary<string, object> option in options)
                    {
                        if (goTo)
                        {
                            break;
                        }

                        var optionType = (string)option["type"];
                        var id = (string)option["id"];
                        if ((optionType != "JSON" || clsName != "com.valleria.erp.service.sales.delivery.strategy.logistics.LogisticsByShop")
                        && (id != "shop_id" && id != "shop"))
                        {
                            continue;
                        }
                        var optionValue = optionValues == null ? null : optionValues.GetValue(id);
                        if (optionValue == null || !optionValue.ContainsKey("value"))
                        {
                            continue;
                        }
                        if (optionType == "INTEGER_LIST")
                        {
                            if (this.flowChartSearchList(optionValue["value"], shopIds))
                            {
                                elList.Add(item.Key);
                                goTo = true;
                            }
                        }
                        else if (optionType == "JSON")
                        {
                            var strValue = (string)optionValue.GetValue("value", null);
                            if (string.IsNullOrEmpty(strValue))
                            {
                                continue;
                            }
                            var decode = (IDictionary<string, object>)JSON.Decode(strValue);
                            foreach (var objValue in decode)
                            {
                                if (!shopIds.Contains(objValue.Key.ToInteger()))
                                {
                                    continue;
                                }
                                elList.Add(item.Key);
                                goTo = true;
                                break;
                            }
                        }
                        else
                        {
                            int optionIntV = (int)optionValue.GetValue("value", 0);
                            if (!shopIds.Contains(optionIntV))
                            {
                                break;
                            }
                            elList.Add(item.Key);
                            goTo = true;
                        }
                        if (goTo)
                        {
                            break;
                        }
                    }
                    if (string.IsNullOrEmpty((string)sysItemData["config_ui"]))
                    {
                        continue;
                    }
                    classShopWithUis.Add(clsName);
                }

                var classNamesByShopName = classShopWithUis.Count > 0 ? (List<object>)DB.Call("setting.strategy.Strategy.searchClassNameByShopName", search, classShopWithUis) : new List<object>();
                if (classNamesByShopName == null || classNamesByShopName.Count == 0)
                {
                    break;
                }

                foreach (var item in this.elementMap)
                {
                    var itemData = item.Value;
                    if (itemData == null)
                    {
                        continue;
                    }
                    var clsName = (string)itemData.GetValue("class_name", string.Empty);
                    if (clsName != string.Empty && classNamesByShopName.Contains(clsName))
                    {
                        elList.Add(item.Key);
                    }
                }
                break;
                case SEARCH_TYPE_WAREHOUSE:
                // Warehouse search follows the same pattern with warehouse_id and warehouse
                // options, and JSON objects are matched by their keys.
                if (warehouseNameToId == null)
                {
                    warehouseNameToId = new Dictionary<string, int>();
                    var wareRows = DB.Rows("setting.Warehouse.all");
                    foreach (var row in wareRows)
                    {
                        warehouseNameToId.Add((string)row["name"], (int)row["warehouse_id"]);
                    }
                }
                var warehouseIds = this.flowChartSearchFindId(warehouseNameToId, search);
                var classWareWithUis = new HashSet<string>();
                foreach (var item in this.elementMap)
                {
                    var itemData = item.Value;
                    if (itemData == null)
                    {
                        continue;
                    }
                    var clsName = (string)itemData.GetValue("class_name", string.Empty);
                    if (clsName == string.Empty)
                    {
                        continue;
                    }
                    var sysItemData = this.getDictItem(clsName);
                    if (itemData.Count == 2)
                    {
                        foreach (var sysData in sysItemData)
                        {
                            itemData[sysData.Key] = sysData.Value;
                        }
                    }

                    var options = itemData.GetValue("options") == null ? new List<object>() : (List<object>)itemData.GetValue("options");
                    var optionValues = this.elementOptions[item.Key];
                    bool goTo = false;
                    foreach (IDictionary<string, object> option in options)
                    {
                        if (goTo)
                        {
                            break;
                        }

                        var optionType = (string)option["type"];
                        var id = (string)option["id"];
                        if ((optionType != "JSON" || clsName != "com.valleria.erp.service.sales.delivery.strategy.logistics.LogisticsByWarehouse")
                        && (id != "warehouse_id" && id != "warehouse"))
                        {
                            continue;
                        }
                        var optionValue = optionValues == null ? null : optionValues.GetValue(id);
                        if (optionValue == null || !optionValue.ContainsKey("value"))
                        {
                            continue;
                        }
                        if (optionType == "INTEGER_LIST")
                        {
                            if (this.flowChartSearchList(optionValue["value"], warehouseIds))
                            {
                                elList.Add(item.Key);
                                goTo = true;
                            }
                        }
                        else if (optionType == "JSON")
                        {
                            var strValue = (string)optionValue.GetValue("value", null);
                            if (string.IsNullOrEmpty(strValue))
                            {
                                continue;
                            }
                            var decode = (IDictionary<string, object>)JSON.Decode(strValue);
                            foreach (var objValue in decode)
                            {
                                if (!warehouseIds.Contains(objValue.Key.ToInteger()))
                                {
                                    continue;
                                }
                                elList.Add(item.Key);
                                goTo = true;
                                break;
                            }
                        }
                        else
                        {
                            int optionIntV = (int)optionValue.GetValue("value", 0);
                            if (!warehouseIds.Contains(optionIntV))
                            {
                                break;
                            }
                            elList.Add(item.Key);
                            goTo = true;
                        }
                        if (goTo)
                        {
                            break;
                        }
                    }
                    if (string.IsNullOrEmpty((string)sysItemData["config_ui"]))
                    {
                        continue;
                    }
                    classWareWithUis.Add(clsName);
                }

                var classNamesByWarehouseName = classWareWithUis.Count > 0 ? (List<object>)DB.Call("setting.strategy.Strategy.searchClassNameByWarehouseName", search, classWareWithUis) : new List<object>();
                if (classNamesByWarehouseName == null || classNamesByWarehouseName.Count == 0)
                {
                    break;
                }

                foreach (var item in this.elementMap)
                {
                    var itemData = item.Value;
                    if (itemData == null)
                    {
                        continue;
                    }
                    var clsName = (string)itemData.GetValue("class_name", string.Empty);
                    if (clsName != string.Empty && classNamesByWarehouseName.Contains(clsName))
                    {
                        elList.Add(item.Key);
                    }
                }
                break;
                case SEARCH_TYPE_PICK_GROUP:
                // Pick-group search needs at least one group name containing the text. It then
                // checks each node's single pick_group value against the matching group ids.
                if (pickGroupNameToId == null)
                {
                    pickGroupNameToId = new Dictionary<string, int>();
                    var pickGroupRows = DB.Rows("setting.CommonFlag.pickGroupList");
                    foreach (var row in pickGroupRows)
                    {
                        pickGroupNameToId.Add((string)row["name"], (int)row["rec_id"]);
                    }
                }
                var pickGroupIds = this.flowChartSearchFindId(pickGroupNameToId, search);
                if (pickGroupIds.Count == 0)
                {
                    //没有匹配拣货分组配置项的勾选，无需要匹配
                    break;
                }
                foreach (var item in this.elementMap)
                {
                    var itemData = item.Value;
                    if (itemData == null)
                    {
                        continue;
                    }
                    var clsName = (string)itemData.GetValue("class_name", string.Empty);
                    if (clsName == string.Empty)
                    {
                        continue;
                    }
                    var sysItemData = this.getDictItem(clsName);
                    if (itemData.Count == 2)
                    {
                        foreach (var sysData in sysItemData)
                        {
                            itemData[sysData.Key] = sysData.Value;
                        }
                    }

                    var options = itemData.GetValue("options") == null ? new List<object>() : (List<object>)itemData.GetValue("options");
                    var optionValues = this.elementOptions[item.Key];

                    foreach (IDictionary<string, object> option in options)
                    {
                        var optionType = (string)option["type"];
                        var optionId = (string)option["id"];
                        if (optionId != "pick_group")
                        {
                            continue;
                        }
                        var optionValue = optionValues == null ? null : optionValues.GetValue(optionId);
                        if (optionValue == null || !optionValue.ContainsKey("value"))
                        {
                            continue;
                        }
                        int key = (int)optionValue.GetValue("value", 0);
                        if (!pickGroupIds.Contains(key))
                        {
                            break;
                        }
                        elList.Add(item.Key);
                        break;
                    }
                }
                break;
                default:
                break;
            }
            this.flowChartSearchFind(elList, true);
        }

        /// <summary>
        /// These name-to-id caches are filled the first time each kind of search runs and are kept
        /// for the window's lifetime.
        /// </summary>
        private Dictionary<string, int> logisticsNameToId;
        private Dictionary<string, int> shopNameToId;
        private Dictionary<string, int> warehouseNameToId;
        private Dictionary<string, int> pickGroupNameToId;

        /// <summary>
        /// The ids returned are those whose names contain the search text, ignoring case; the order
        /// follows the dictionary's enumeration.
        /// </summary>
        private List<int> flowChartSearchFindId(Dictionary<string, int> nameToId, string search) {
            var logIds = new List<int>();
            foreach (var keyV in nameToId) {
                if (keyV.Key.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                logIds.Add(keyV.Value);
            }
            return logIds;
        }

        /// <summary>
        /// The value may be an int array or a list of objects, and the result is true when any
        /// element is a wanted id. Any other value type fails the list cast.
        /// </summary>
        private bool flowChartSearchList(object objectValue, List<int> findIds) {
            if (objectValue is int[]) {
                int[] arrayValue = (int[]) objectValue;
                if (arrayValue == null || arrayValue.Length == 0) {
                    return false;
                }
                foreach (var v in arrayValue) {
                    if (findIds.Contains(v.ToInteger())) {
                        return true;
                    }
                }
            } else {
                List<object> listValue = (List<object>) objectValue;
                if (listValue == null) {
                    return false;
                }
                foreach (var v in listValue) {
                    if (findIds.Contains(v.ToInteger())) {
                        return true;
                    }
                }
            }
            return false;
        }

        private void flowChartSearchFind(List<Element> elList, bool isUpdate) {
            foreach (var el in this.elementMap.Keys) {
                // is_search_find is 1 on highlighted nodes. The attribute is changed only when the
                // state differs, and the panel is redrawn once at the end.
                var hasSearch = el.Attr("is_search_find").ToInteger();
                if (elList.Contains(el)) {
                    if (hasSearch == 0)
                    {
                        el.SetAttr("is_search_find", 1, false);
                    }
                } else {
                    if (hasSearch == 1) {
                        el.RemoveAttr("is_search_find", false);
                    }
                }                      
            }
            if (isUpdate && panelElement != null) {
                panelElement.Update();
            }
        }

        [Click("#btn_log_search")]
        private void OnClickLogSearch()
        {
            // The main window is asked, by name, to open the log window.
            Window.FromName("MainWindow").Xcall("Open", "TradeFlowChartLogWindow");
        }

    }
}
