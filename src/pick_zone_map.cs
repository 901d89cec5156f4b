/*
 * Several windows for a desktop HTML-layout UI that draw warehouse pick zones and manage
 * production settlement orders. PickZoneActivityWindow subscribes to pushed pick activity, moves a
 * marker for each picker onto the position they last acted on, and drops markers after five idle
 * minutes. Every 10 seconds it re-registers with the server, and every 30 seconds it rebuilds a
 * picker ranking. PickOrderDistWindow and PickPositionMapWindow light up the positions of a pick
 * order or a position list, and the order window steps through each stockout's positions in turn.
 * ProcessSettleMgrWindow lists settlement orders and runs batch server calls on the selection,
 * showing any failed orders in an error list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
  /// <summary>
  /// 拣货区动态
  /// </summary>
  [Window(View = "stock/stock_sales/pick_zone_map.html", Title = "拣货区动态", Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 600)]
  public class PickZoneActivityWindow : PickZoneMapWindow<object>
  {
    /// <summary>
    /// Cookie from PushMessage.Advise, kept so OnUnload can unsubscribe the same handler.
    /// </summary>
    int messageCookie;
    protected override void OnLoad()
    {
      // Subscribes before base.OnLoad and before the first TimerHandle call, so activity pushed
      // right after registration already has a handler.
      messageCookie = PushMessage.Advise(PushMessage.KeyType.PickActivity, MessageHandle);
      keepAliveTimerId = Window.SetInterval(TimerHandle, 10000);
      base.OnLoad();
      statisticSalesPack();
      // Runs the keep-alive once at once instead of waiting the first 10 seconds; it returns early
      // while zoneId is still 0.
      TimerHandle();
      nowTimeId = Window.SetInterval(() => { statisticSalesPack(); }, 30000); //半分钟一次
    }
    private int keepAliveTimerId;
    /// <summary>
    /// Set when the last advise call failed, so a later success blanks #tip once rather than on
    /// every tick.
    /// </summary>
    bool hasError;
    int nowTimeId;
    protected override void OnUnload()
    {
      // Teardown mirrors OnLoad: both timers stop, the handler is detached, and the server is told
      // to stop pushing activity.
      Window.ClearTimer(nowTimeId);
      Window.ClearTimer(keepAliveTimerId);
      PushMessage.Unadvise(messageCookie);
      DB.Call("wms.stockout.SalesPick.unadvisePickActivities");
    }
    protected override void OnZoneChanging(int newZoneId)
    {
      // Reselecting the same zone keeps the server registration; only a real change unregisters
      // first.
      if (zoneId != newZoneId)
      {
        DB.Call("wms.stockout.SalesPick.unadvisePickActivities");
      }
    }
    protected override void OnZoneChanged()
    {
      // Registers for the new zone at once rather than on the next 10-second tick.
      TimerHandle();
    }

    #region 界面逻辑
    [Click("#shrink")]
    protected void shrink()
    {
      // Hides the legend and shows the unfold button; unfold below does the reverse.
      Q("#legend_info").SetStyleAttr("display", "none");
      Q("#unfold").SetStyleAttr("display", "block");
    }
    [Click("#unfold")]
    protected void unfold()
    {
      Q("#unfold").SetStyleAttr("display", "none");
      Q("#legend_info").SetStyleAttr("display", "block");
    }
    [SelectChanged("#order_type")]
    protected override void statisticSalesPack()
    {
      /*
       * 在面板统计重用，故统计前需要先clear
       */
      Q("#ranking_list").Clear();
      /*
       * 控制select框统计维度
       */
      var selectNum = Q("#order_type").IntegerValue;
      try
      {
        var statistics = DB.Call("wms.stockout.SalesPick.statisticSalesPack", warehouseId, zoneId, selectNum) as IList;
        // Rows come back already ordered, so the loop counter is the displayed rank, starting at
        // 1.
        var rank = 1;
        foreach (IDictionary<string, object> item in statistics)
        {
          var rankingRow = Q("#ranking_template").Clone();
          // For dimensions 1 and 4 order_num is converted with ToInteger before binding, so the
          // bound value is a whole number.
          if (selectNum == 1 || selectNum == 4)
          {
            var orderNum = item["order_num"].ToInteger();
            item["order_num"] = orderNum;
          }
          // Each row is a clone of the hidden template, appended, bound to three fields, then made
          // visible.
          rankingRow.AppendTo(Q("#ranking_list")).Bind(item, "order_num", "fullname", "picker_id");
          rankingRow.SetStyleAttr("display", "block");
          getRanking(rankingRow,rank);
          rank++;
        }
      }
      catch (Exception e)
      {
        // Any failure is shown in an alert; rows appended before the failure stay in the list.
        Alert(e.Message);
      }
    }
    private void getRanking(Element rankingRow,int rank)
    {
      // Ranks 1 to 3 get a medal image; any other rank hides the image and shows the number, e.g.
      // rank 4 shows 4 in #no.
      switch (rank) {
      case 1 :
        {
          rankingRow.Q("picture").SetAttr("src", "map/first.png");
          break;
        }
      case 2:
        {
          rankingRow.Q("picture").SetAttr("src", "map/second.png");
          break;
        }
      case 3:
        {
          rankingRow.Q("picture").SetAttr("src", "map/thirdly.png");
          break;
        }
      default :
        {
          rankingRow.Q("picture").SetStyleAttr("display", "none");
          rankingRow.Q("#no").SetValue(rank);
          break;
        }
      }
    }
    protected override void OnClearMap()
    {
      // Markers are disposed and both maps emptied, so no activity keeps pointing at positions of
      // the previous map.
      personMap.ForEach(it =>
        {
          it.Value.element.Dispose();
        });
      personMap.Clear();
      position2ActivityMap.Clear();
    }

    /*
     * 清理长时间未操作的人物状态
     */
    void ClearTimeoutPerson()
    {
      // TickCount is in milliseconds, the same clock MessageHandle stores in Activity.tickCount.
      var currentTickCount = Environment.TickCount;
      // Iterates over a copy because entries are removed inside the loop; removing from the
      // dictionary while enumerating it directly would throw.
      foreach (var pair in personMap.ToList())
      {
        var person = pair.Value;
        var activity = person.lastActivity;
        // 300000 ms is five minutes. Example: last activity at tick 1,000,000 and current tick
        // 1,250,000 gives 250,000, so the person is kept.
        if (currentTickCount - activity.tickCount < 300000)
        {
          continue;
        }

        /*
         * 清理最近的动态状态,若lsatPos有值则清理
         */
        if (activity.lastPos.subZoneId != 0)
        {
          // A subZoneId of 0 means the activity no longer holds a position, so there is nothing to
          // clear on the map.
          var posInfo = posMap[activity.lastPos];
          position2ActivityMap.Remove(activity.lastPos);
          ClearAction(posInfo.element);
        }

        /*
         * 移除此人的显示
         */
        person.element.Destroy(true);
        person.element.Dispose();
        personMap.Remove(pair.Key);
      }
    }

    void TimerHandle()
    {
      // Nothing to register for until a zone is selected.
      if (zoneId == 0)
      {
        return;
      }
      ClearTimeoutPerson();
      try
      {
        // Called every 10 seconds; this repeated registration acts as the keep-alive for the
        // pushed activity.
        DB.Call("wms.stockout.SalesPick.advisePickActivities", warehouseId, zoneId);
        if (hasError)
        {
          Q("#tip").SetText(String.Empty);
          hasError = false;
        }
      }
      catch (Exception e)
      {
        // The full exception text, including stack, is put in #tip until a later call succeeds.
        Q("#tip").SetText(e.ToString());
        hasError = true;
      }
    }
    #endregion
    #region 动态处理

    /// <summary>
    /// The latest action of one person: when it arrived, its action name, the user id, and the
    /// coordinate of the position it marks.
    /// </summary>
    class Activity
    {
      public int tickCount;
      public string action;
      public int personId;
      public PosCord lastPos;
    }

    /// <summary>
    /// A picker's marker element and its placement in map units, before scaling by ratio.
    /// </summary>
    class Person
    {
      public Element element;
      public Activity lastActivity;
      public decimal x;
      public decimal y;
      public decimal size;
    }

    /// <summary>
    /// Which activity currently occupies each position; a position holds at most one, and a newer
    /// one replaces it.
    /// </summary>
    Dictionary<PosCord, Activity> position2ActivityMap = new Dictionary<PosCord, Activity>();
    /// <summary>
    /// Keyed by the pushed user id.
    /// </summary>
    Dictionary<int, Person> personMap = new Dictionary<int, Person>();
    private void ClearAction(Element posElement)
    {
      var actionType = posElement.Attr("act");
      // A shortage mark is kept when an activity is cleared, so lack stays visible after the
      // picker moves on. The element's children, such as the ripple image, are always removed.
      if (actionType != null && "lack" != actionType)
      {
        posElement.RemoveAttr("act");
      }
      posElement.Clear();
    }

    private void MarkPositionsLack(string positionsStr)
    {
      // Input is a comma-separated id list such as "15,22,9"; int.Parse throws on any entry that
      // is not an integer.
      var positions = positionsStr.Split(',').Select(int.Parse);
      foreach (var pos in positions)
      {
        // Ids outside the loaded zone are skipped.
        if (!positionMap.ContainsKey(pos))
        {
          continue;
        }
        var cord = positionMap[pos];
        var posInfo = posMap[cord];
        posInfo.element.SetAttr("act", "lack");
      }
    }

    private void MessageHandle(Dictionary<string, object> active)
    {
      var position = active["position"];
      var actionType = (string)active["action"];
      // A lack message whose position is a string carries many ids and only marks shortages; no
      // person marker is moved.
      if (actionType == "lack" && position is string)
      {
        MarkPositionsLack((string)position);
        return;
      }
      // Every other message must carry a single integer position; the unboxing cast throws for any
      // other type.
      var postionId = (int)position;
      if (!positionMap.ContainsKey(postionId))
      {
        return;
      }
      // Only these four actions move a marker; anything else is ignored before a person is
      // created.
      switch (actionType)
      {
        case "pick":
        case "lack":
        case "fill":
        case "check":
          break;
        default:
          return;
      }

      var userId = (int)active["user"];
      var tickCount = Environment.TickCount;
      Person person;
      if (personMap.ContainsKey(userId))
      {
        person = personMap[userId];
      }
      else
      {
        // A new picker gets a clone of the person template from the page head, placed in
        // #pick_area and labelled with from_name.
        var personElement = Q("head > div[person]").Clone();
        Q("#pick_area").Append(personElement);
        var userName = (string)active["from_name"];
        personElement.Q("div").SetText(userName);
        person = new Person { element = personElement };
        personMap[userId] = person;
      }

      // One Activity object per person is created once and then updated in place. Before the
      // marker moves, the old position's animation and map entry are cleared.
      if (person.lastActivity != null)
      {
        var oldCord = person.lastActivity.lastPos;

        /*
         * 清理最近的动态状态
         */
        if (oldCord.subZoneId > 0)
        {
          var oldPosInfo = posMap[oldCord];
          ClearAction(oldPosInfo.element);
          position2ActivityMap.Remove(oldCord);
          oldCord.subZoneId = 0;
        }
      }
      else
      {
        person.lastActivity = new Activity { personId = userId };
      }
      if (!positionMap.ContainsKey(postionId))
      {
        return;
      }
      var posCord = positionMap[postionId];
      // A fresh coordinate with the three fields is built and used as the key for posMap and
      // position2ActivityMap.
      var cord = new PosCord
      {
        subZoneId = posCord.subZoneId,
        row = posCord.row,
        column = posCord.column
      };
      var posInfo = posMap[cord];
      var posElement = posInfo.element;

      // Another activity already on this position is displaced: its animation is cleared, its
      // position is reset, and that person's marker is hidden by removing show.
      if (position2ActivityMap.ContainsKey(cord))
      {
        /*
         * 清除本位置的动态
         */
        var oldActivity = position2ActivityMap[cord];
        var oldPerson = personMap[oldActivity.personId];
        ClearAction(posElement);
        position2ActivityMap.Remove(cord);
        oldActivity.lastPos.subZoneId = 0;
        oldPerson.element.RemoveAttr("show");

      }

      // The position is tagged with the action name, and a ripple image is added as the activity
      // indicator.
      posElement.SetAttr("act", actionType);

      // 添加选取指示动画
      var circleImage = new Element("img");
      circleImage.SetAttr("src", "map/ripple.gif");
      circleImage.SetAttr("width", "115%");
      circleImage.SetAttr("style", "position:relative;margin:auto;");
      posElement.Append(circleImage, false);

      // Because position2ActivityMap stores this same object, updating it here also updates the
      // map entry that points to it.
      var activity = person.lastActivity;
      activity.action = actionType;
      activity.lastPos = cord;
      activity.tickCount = tickCount;

      /*
       * 此货位的中心点
       */
      person.x = posInfo.personX;
      person.y = posInfo.personY;
      person.size = posInfo.height;
      // Map units are scaled by ratio and truncated to whole pixels. Example: height 25 with ratio
      // 0.5 gives 12.5, written as "12px"; personX 120 gives left "60px".
      var sizePx = (int)(person.size * ratio) + "px";
      person.element.SetStyleAttr("width", sizePx);
      person.element.SetStyleAttr("height", sizePx);
      person.element.SetStyleAttr("left", (int)(person.x * ratio) + "px");
      person.element.SetStyleAttr("top", (int)(person.y * ratio) + "px");

      // The show attribute makes the marker visible, and the position is recorded as held by this
      // activity.
      person.element.SetAttr("show", String.Empty);
      position2ActivityMap[cord] = activity;
    }
    #endregion
  }

  /// <summary>
  /// 分拣波次货品分布窗口
  /// </summary>
  [Window(View = "stock/stock_sales/pick_order_zone_map.html", Title = "分拣波次货品分布", Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 600)]
  public class PickOrderDistWindow : PickZoneMapWindow<int>
  {
    /// <summary>
    /// The warehouse and zone fields are disabled so the map follows the order, not the user.
    /// Loading waits 100 ms after maximizing, and errors go to ShowException.
    /// </summary>
    protected override void OnLoad()
    {
      this.Field("warehouse_id").SetState(ElementState.STATE_DISABLED, 0, true);
      this.Field("zone_id").SetState(ElementState.STATE_DISABLED, 0, true);
      this.Maximize();
      Window.SetTimeout(() =>
        {
          try
          {
            LoadPickOrder(args);
          }
          catch (System.Exception ex)
          {
            ShowException(ex);
          }
        }, 100);
    }

    public void LoadPickOrder(int pickOrderId)
    {
      // The reply holds warehouse_id, zone_id, and orders, where each order has a positions list
      // of integer ids.
      var posData = DB.Call("wms.stockout.Sales.getPickOrderDist", pickOrderId) as IDictionary<string, object>;
      var warehouseId = (int)posData["warehouse_id"];
      var pickZoneId = (int)posData["zone_id"];
      // The zone list and the map are rebuilt only when the order lies in a different zone. Marks
      // left by the previous order are removed afterwards in either case, so only this order's
      // positions stay marked.
      if (zoneId != pickZoneId)
      {
        var warehouseEl = this.Field("warehouse_id");
        var zoneIdEl = this.Field("zone_id");
        warehouseEl.SetValue(warehouseId);
        // The zone dropdown is filled with zones of these type ids for the order's warehouse.
        var types = new List<int> { 2, 3, 6 };

        zoneIdEl.DbBindSelect("setting.WarehousePosition.getZoneListByTypes", warehouseId, types);
        zoneIdEl.SetValue(pickZoneId);
        zoneId = pickZoneId;
        this.warehouseId = warehouseId;
        LoadDist(1);
        loaded = true;
      }
      if (positionIdSet != null)
      {
        foreach (var posId in positionIdSet)
        {
          if (!positionMap.ContainsKey(posId))
          {
            continue;
          }
          var posCord = positionMap[posId];
          var posInfo = posMap[posCord];
          var posEl = posInfo.element;
          posEl.RemoveAttr("light").RemoveAttr("current");
        }
      }

      // positionIdSet collects the union of all orders' positions, so each is lit once.
      // stockoutPositionList keeps each order's own array in reply order, for stepping.
      var data = posData["orders"] as List<object>;
      positionIdSet = new HashSet<int>();
      stockoutPositionList = new List<int[]>();
      foreach (var orderPosData in data)
      {
        var orderPos = orderPosData as IDictionary<string, object>;
        var positions = orderPos["positions"] as List<object>;
        // Cast<int> throws if any position is not a boxed int.
        var positionIds = positions.Cast<int>().ToArray();
        foreach (var positionId in positionIds)
        {
          positionIdSet.Add(positionId);
        }
        stockoutPositionList.Add(positionIds);
      }

      foreach (var posId in positionIdSet)
      {
        if (!positionMap.ContainsKey(posId))
        {
          continue;
        }
        var posCord = positionMap[posId];
        var posInfo = posMap[posCord];
        var posEl = posInfo.element;
        posEl.SetAttr("light", string.Empty);
      }

      // -1 tells ShowNextOrder there is no previous current mark to clear, and its increment lands
      // on index 0.
      curStockoutId = -1;
      ShowNextOrder();
    }

    /// <summary>
    /// Index into stockoutPositionList of the order whose positions carry current.
    /// </summary>
    private int curStockoutId = 0;
    private ISet<int> positionIdSet;
    private IList<int[]> stockoutPositionList;
    /// <summary>
    /// Clears current from the previous order, advances with wraparound, then marks the new order.
    /// Example with 3 orders: from -1 it shows "1/3"; at index 2 it shows "3/3" and the button
    /// reads 第一单; the next click wraps to index 0.
    /// </summary>
    [Click("#next_order_btn")]
    private void ShowNextOrder()
    {
      if (curStockoutId != -1)
      {
        var currentPositions = stockoutPositionList[curStockoutId];
        foreach (var posId in currentPositions)
        {
          if (!positionMap.ContainsKey(posId))
          {
            continue;
          }
          var posCord = positionMap[posId];
          var posInfo = posMap[posCord];
          var posEl = posInfo.element;
          posEl.RemoveAttr("current");
        }
      }
      curStockoutId++;
      if (curStockoutId >= stockoutPositionList.Count)
      {
        curStockoutId = 0;
      }

      var orderNo = curStockoutId + 1;
      if (curStockoutId == stockoutPositionList.Count - 1)
      {
        Q("#next_order_btn").SetText("第一单");
      }
      else
      {
        Q("#next_order_btn").SetText("下一单");
      }

      Q("#next_order").SetText(orderNo + "/" + stockoutPositionList.Count);

      var nextPositions = stockoutPositionList[curStockoutId];
      foreach (var posId in nextPositions)
      {
        if (!positionMap.ContainsKey(posId))
        {
          continue;
        }
        var cord = positionMap[posId];
        var posInfo = posMap[cord];
        var posEl = posInfo.element;
        posEl.SetAttr("current", string.Empty);
      }
    }

    /// <summary>
    /// Nothing to release: this window starts no timers or subscriptions.
    /// </summary>
    protected override void OnUnload()
    {

    }
  }
  /*
   * 单据查看-货位默认打开的是货位分布
   */
  [Window(View = "stock/stock_sales/pick_zone_map.html", Title = "货位分布", Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 600)]
  public class PickPositionMapWindow : PickZoneMapWindow<IDictionary<string, object>>
  {
    /// <summary>
    /// Unlike PickOrderDistWindow, this loads at once from the args dictionary and only lights
    /// positions, with no per-order stepping.
    /// </summary>
    protected override void OnLoad()
    {
      this.Field("warehouse_id").SetState(ElementState.STATE_DISABLED, 0, true);
      this.Field("zone_id").SetState(ElementState.STATE_DISABLED, 0, true);
      LoadPickOrder(args);
      this.Maximize();
    }

    /*
     * 参数使用IDictionary
     */
    public void LoadPickOrder(IDictionary<string, object> mapInfo)
    {
      // mapInfo must carry integer warehouse_id and zone_id, and position_list as an IList<int>;
      // any other type fails the casts.
      var warehouseId = (int)mapInfo["warehouse_id"];
      var pickZoneId = (int)mapInfo["zone_id"];
      // The zone is rebuilt only when it differs from the one shown, as in PickOrderDistWindow.
      if (zoneId != pickZoneId)
      {
        var warehouseEl = this.Field("warehouse_id");
        var zoneIdEl = this.Field("zone_id");
        warehouseEl.SetValue(warehouseId);
        var types = new List<int> { 2, 3, 6 };

        zoneIdEl.DbBindSelect("setting.WarehousePosition.getZoneListByTypes", warehouseId, types);
        zoneIdEl.SetValue(pickZoneId);
        zoneId = pickZoneId;
        this.warehouseId = warehouseId;
        LoadDist(1);
        loaded = true;
      }

      if (positionIds != null)
      {
        foreach (var posId in positionIds)
        {
          if (!positionMap.ContainsKey(posId))
          {
            continue;
          }
          var posCord = positionMap[posId];
          var posInfo = posMap[posCord];
          var posEl = posInfo.element;
          posEl.RemoveAttr("light").RemoveAttr("current");
        }
      }

      var data = (IList<int>)mapInfo["position_list"];
      // Kept so the next call can unmark these positions before lighting new ones.
      positionIds = data;

      foreach (var posId in positionIds)
      {
        if (!positionMap.ContainsKey(posId))
        {
          continue;
        }
        var posCord = positionMap[posId];
        var posInfo = posMap[posCord];
        var posEl = posInfo.element;
        posEl.SetAttr("light", string.Empty);
      }
    }

    private IList<int> positionIds;
    protected override void OnUnload()
    {

    }
  }

  /// <summary>
  /// 生产单结算管理
  /// </summary>
  [Window(View = "finance/settle/process_mgr.html", Title = "生产结算管理", Style = Style.WS_OVERLAPPED, Width = 540, Height = 320)]
  class ProcessSettleMgrWindow : BaseWindow<object>
  {
    /// <summary>
    /// The most recent error list opened by a batch action; it is closed with IDOK when this window
    /// unloads.
    /// </summary>
    ErrorListWindow errorWin;
    protected override void OnLoad()
    {
      OnSearch();
    }

    protected override void OnUnload()
    {
      if (errorWin != null)
      {
        errorWin.EndDialog(IDOK);
      }
    }

    #region 列表筛选

    [Click("#btn_search")]
    private void OnSearch()
    {
      // Query parameters come from elements marked qp inside .flat_bar, and the list is bound page
      // by page.
      var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
      Q("#settle_order_list").DbPageBind("finance.settle.Process.query", queryParam);
    }

    #endregion

    #region 新建/修改
    /*
     * 新建生产结算单
     */
    [Click("#btn_new")]
    void OnClickNew()
    {
      // Passes 0 as the record id; the list is refreshed only when the dialog returns IDOK.
      var id = 0;
      if (this.DoModal<ProcessSettleWindow, int>(null, id) == IDOK)
      {
        Q("#settle_order_list").DbRefresh();
      }
    }

    /*
     * 导出生产结算明细
     */
    [Click("#btn_export")]
    void OnClickExport()
    {
      this.DoModal<ExportProcessSettleWindow, int>(null, 0);
    }

    /*
     * 双击或菜单修改
     */
    [Command("#mnu_modify")]
    [DblClickTR("#settle_order_list")]
    void OnClickModify()
    {
      var selectedRow = Q("#settle_order_list").SelectedRow();
      /*
      * 若没有选中行或者状态不是未递交的不弹编辑界面，给出提示框。
      */
      if (selectedRow == null)
      {
        Alert("请选择结算单");
        return;
      }
      // Status 10 is the only status this window opens for editing; the menu handler below uses
      // the same rule.
      var status = selectedRow.GetData("status", 0);
      if (status != 10)
      {
        Alert("结算单状态不是'编辑中'");
        return;
      }
      var id = selectedRow.RecId();
      if (this.DoModal<ProcessSettleWindow,int>(null,id) == IDOK)
      {
        Q("#settle_order_list").DbRefresh();
      }
    }
    #endregion
    #region 单据操作
    /*
     * 生产结算单的递交，取消，审核，驳回
     */

    #region 菜单

    [UpdatePopupUI("#order_context_menu")]
    void OnInitPopupMenu(Element e)
    {
      // With no checked row the menu items keep their states. Status 10 enables modify, submit and
      // cancel; status 20 enables check and revert.
      var sel = Q("#settle_order_list>tr:checked");
      if (sel != null)
      {
        var status = Q("#settle_order_list>tr:checked").GetData("status", 0);
        e.Q("#mnu_modify").ChangeState(status != 10, ElementState.STATE_DISABLED);

        e.Q("#mnu_submit").ChangeState(status != 10, ElementState.STATE_DISABLED);
        e.Q("#mnu_cancel").ChangeState(status != 10, ElementState.STATE_DISABLED);

        e.Q("#mnu_check").ChangeState(status != 20, ElementState.STATE_DISABLED);
        e.Q("#mnu_revert").ChangeState(status != 20, ElementState.STATE_DISABLED);
      }
    }
    #endregion
    #region 递交
    [Click("#btn_submit")]
    [Command("#mnu_submit")]
    void OnClickSubmit()
    {
      DoBatchExecute("finance.settle.Process.submit", "确定递交所选结算单吗?");
    }

    #endregion

    #region 审核
    [Click("#btn_check")]
    [Command("#mnu_check")]
    void OnClickCheck()
    {
      // Same flow as DoBatchExecute, plus a second confirmation when a checked row's total is not
      // positive.
      var settleOrderIds = Q("#settle_order_list").SelectedRowsId(false);
      if (settleOrderIds.Count == 0)
      {
        Alert("请选择结算单");
        return;
      }
      if (!Confirm("确定审核所选结算单吗?"))
      {
        return;
      }
      /*
       * 总货款为0时，提示
       */
      var totalFeeZeroList = new List<Element>();
      ForEach(element =>
        {
          var materialAmount = element.Field("material_amount").GetValue();
          var processFee = element.Field("process_fee").GetValue();
          // Example: material_amount 0 and process_fee 0 sum to 0, so the row is counted and the
          // extra confirm appears.
          if ((materialAmount.ToDecimal() + processFee.ToDecimal()).CompareTo(0) <= 0)
          {
            totalFeeZeroList.Add(element);
          }
        }, "#settle_order_list > tr:checked");
      if (totalFeeZeroList.Count > 0)
      {
        if (!Confirm("存在总货款为0的结算单，确定审核所选结算单吗?"))
        {
          return;
        }
      }
      // The server returns the orders that failed, each with order_no and error. Others may have
      // succeeded, so the list is refreshed either way.
      var failOrderList = DB.Call("finance.settle.Process.check", settleOrderIds) as IList;
      if (failOrderList.Count != 0)
      {
        errorWin = ErrorListWindow.Show(this, new ErrorListParams
        {
          Title = "失败结算单列表",
          Key = "order_id",
          Head = new TupleList { { "order_no", "结算单号" }, { "error", "错误原因" } },
          Rows = failOrderList
        });
      }
      Q("#settle_order_list").DbRefresh();
    }
    #endregion

    #region 驳回
    [Command("#mnu_revert")]
    void OnClickRevert()
    {
      DoBatchExecute("finance.settle.Process.revert", "确定驳回所选结算单吗?");
    }

    #endregion

    #region 取消
    [Command("#mnu_cancel")]
    void OnClickCancel()
    {
      DoBatchExecute("finance.settle.Process.cancel", "确定取消所选结算单吗?");
    }

    #endregion

    #region 执行操作
    /// <summary>
    /// Shared by submit, revert and cancel: checks the selection, asks tip, calls apiName with all
    /// selected ids, and shows failures.
    /// </summary>
    private void DoBatchExecute(string apiName, string tip)
    {
      var settleOrderIds = Q("#settle_order_list").SelectedRowsId(false);
      if (settleOrderIds.Count == 0)
      {
        Alert("请选择结算单");
        return;
      }
      if (!Confirm(tip))
      {
        return;
      }

      var failOrderList = DB.Call(apiName, settleOrderIds) as IList;
      if (failOrderList.Count != 0)
      {
        errorWin = ErrorListWindow.Show(this, new ErrorListParams
        {
          Title = "失败结算单列表",
          Key = "order_id",
          Head = new TupleList { { "order_no", "结算单号" }, { "error", "错误原因" } },
          Rows = failOrderList
        });
      }
      Q("#settle_order_list").DbRefresh();
    }
    #endregion
    #endregion

    #region 展开明细
    [ClickTR("#settle_order_list")]
    [Expanded("#bottom_tabs")]
    private void OnSelectOrder()
    {
      // Runs on row click and when the tab panel expands; with no checked row the tabs are left as
      // they are.
      var selectRow = Q("#settle_order_list > tr:checked");
      if (selectRow == null)
      {
        return;
      }
      this.BindTab("#bottom_tabs", OnBindTab, selectRow.RecId());
    }
    /// <summary>
    /// 绑定明细数据
    /// </summary>
    void OnBindTab(string name, Element el, int settleOrderId)
    {
      // Only the named tab is loaded; names not handled leave el untouched.
      switch (name)
      {
        case "settle_order_detail":
          el.Q("#settle_order_detail_list").DbBind("finance.settle.Process.getDetail", settleOrderId);
          var priceHF = Q("#settle_order_detail_list > tr[class='header'] > td[hf='cost_price']");
          //动态加载HTML需要另加title属性才可以成功，不能用SetAttr("title","");
          priceHF.SetAttr("title", @"生产单审核时该货品的存货成本，在选择【按成本价比例分摊】总成本及费用时，作为计算分配比例的依据");
          priceHF.SetHtml(@"参考成本<img style='position: top left; width: 13px; height: 13px;' src='../../statistic/sta_sell/order_warning/help.png' />");
          var stockInPriceHF = Q("#settle_order_detail_list > tr[class='header'] > td[hf='stockin_price']");
          //动态加载HTML需要另加title属性才可以成功，不能用SetAttr("title","");
          stockInPriceHF.SetAttr("title", @"在开启了生产业务入库及结算加权平均的配置后，生产单入库时进行加权平均的价格");
          stockInPriceHF.SetHtml(@"入库结算单价<img style='position: top left; width: 13px; height: 13px;' src='../../statistic/sta_sell/order_warning/help.png' />");
          break;
        case "settle_order_log":
          el.Q("#settle_order_log_list").DbBind("finance.settle.Process.getLog", settleOrderId);
          break;
      }
    }
    #endregion

    #region 打印
    [Click("#btn_print")]
    [MouseClick("#btn_print_more")]
    void OnClickPrint(Element btn)
    {
      var settleOrderIds = Q("#settle_order_list").SelectedRowsId(false);
      if (settleOrderIds.Count == 0)
      {
        Alert("请选择要打印的生产结算单");
        return;
      }
      // Data is fetched by the ids PrintHelper passes; the template and extra argument are not
      // used.
      Func<PrintTemplate, List<int>, object, IList> getData = (template, orderIds, ext) =>
        {
          return DB.Call("finance.settle.Process.getPrintData", orderIds) as IList;
        };
      var enablePreview = true;
      // The more button prints without preview; the plain print button previews first.
      if (btn.Test("#btn_print_more"))
      {
        enablePreview = false;
      }

      // The print log is recorded only when PrintHelper.Print reports success.
      if (PrintHelper.Print(this, "生产结算单", "goods_process_settle",
            settleOrderIds, getData, enablePreview))
      {
        // 记录打印成功
        DB.Call("finance.settle.Process.setPrintLog", settleOrderIds);
      }
    }
    #endregion
  }

  /// <summary>
  /// 生产结算明细
  /// </summary>
  [Window(View = "finance/settle/export_process_settle.html", Title = "生产结算明细", Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1124, Height = 600)]
  class ExportProcessSettleWindow : BaseWindow<int>
  {
    protected override void OnLoad()
    {
      // The detail list is queried once on open with the current filter values, using the same qp
      // pattern as the manager window.
      OnClickSearch();
    }

    [Click("#btn_search")]
    private void OnClickSearch()
    {
      var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
      Q("#settle_detail_list").DbPageBind("finance.settle.Process.queryExport", queryParam);
    }
  }
}
