/*
 * Holds two static tables that map integer field codes to display labels, and hands both to a
 * registry supplied by the hosting runtime. The first table keys each field name to an integer
 * offset plus an array of labels in position order. The second table pairs explicit ids with
 * labels, which allows codes that are sparse, negative or out of order. RegisterTransforms walks
 * the first table and then the second, making one extern call per field. It then nulls both static
 * fields, so registration is a single one-way step that can run at most once.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace LorreZo.Model
{
    /// <summary>
    /// The class has no instance state. All of its data sits in two private static fields, which
    /// the type initializer fills before RegisterTransforms can read them. RegisterTransforms is
    /// the only public operation. IdName is public, so other code can build the same id/label
    /// pairs, but the list this class actually registers stays private.
    /// </summary>
    public static class FieldTransform
    {

        /// <summary>
        /// This method has no managed body: InternalCall means the hosting runtime must bind an
        /// implementation with exactly this signature. It receives a field name, the stored offset
        /// and the label array that was given to ListTransforms.Add. That array is the same
        /// reference, because neither Add nor the registration loop copies it. This class only
        /// forwards the offset and does no arithmetic with it.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern static void RegisterDictionaryTransform(string name, int offset, string[] names);
        /// <summary>
        /// This method is also implemented by the host. The keys and values arrays are parallel:
        /// element i of keys belongs with element i of values. Both arrays have the same length
        /// because IdName.Add always appends to both lists together. Keys arrive in declaration
        /// order, not sorted, and they may be negative, repeated or non-contiguous, because nothing
        /// here checks them.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern static void RegisterIdNameTransform(string name, int[] keys, string[] values);
        /// <summary>
        /// This is the value stored for each field name in ListTransforms. Because it is a struct,
        /// it is copied into the dictionary and copied out again during enumeration. Names is a
        /// reference, though, so every copy shares one label array and no label data is duplicated.
        /// </summary>
        private struct LIST_ITEM
        {
            /// <summary>
            /// This integer is forwarded unchanged to RegisterDictionaryTransform. It is zero
            /// unless a table entry passes a number as its second element. Across all entries in
            /// listTransforms, the values used are 0, 1, -1, -2 and -3. For example,
            /// stock_reserve_status carries -2 and api_logistics_sync_status carries -3.
            /// </summary>
            public int Offset;
            /// <summary>
            /// These are the labels in position order. Empty strings are real elements, so a blank
            /// slot keeps every later label at the same index. For example, remark_flag starts with
            /// an empty string and has six elements, and stock_move_type has two adjacent empty
            /// strings in the middle that hold the positions of the labels after them.
            /// </summary>
            public string[] Names;
        }
        /// <summary>
        /// The class implements the non-generic IEnumerable only because C# collection initializer
        /// syntax requires the target type to be IEnumerable and to expose suitable Add methods.
        /// Each braced entry in the listTransforms initializer compiles to one Add call. Which of
        /// the two Add overloads is chosen decides the stored offset.
        /// </summary>
        private class ListTransforms : System.Collections.IEnumerable
        {
            /// <summary>
            /// The dictionary is keyed by field name with the default ordinal string comparer, so
            /// names are case-sensitive and each must be unique. Dictionary.Add throws
            /// ArgumentException on a repeated key. During the static initializer, that would
            /// surface as TypeInitializationException on the first use of FieldTransform, and the
            /// class would be unusable.
            /// </summary>
            public Dictionary<string, LIST_ITEM> dict = new Dictionary<string, LIST_ITEM>();
            /// <summary>
            /// This parameterless constructor is used by the new ListTransforms { ... } expression.
            /// The dictionary comes from the field initializer, which runs before this body, so Add
            /// can be called as soon as construction returns.
            /// </summary>
            public ListTransforms() { }
            /// <summary>
            /// Overload resolution picks this overload when the second initializer element is an
            /// int. For example, { "guarantee_mode", 1, new string[] {...} } stores Offset 1 with a
            /// three-element array. The array is passed in normal form to a params parameter, so it
            /// is stored as-is rather than wrapped in a new array.
            /// </summary>
            public void Add(string name, int offset, params string[] names)
            {
                // A repeated name throws before anything is stored, which leaves the earlier entry
                // for that name untouched.
                dict.Add(name, new LIST_ITEM { Names = names, Offset = offset });
            }
            /// <summary>
            /// This overload is picked when the second element is a string array. A string[] does
            /// not convert to int, so the three-argument overload cannot apply, and there is no
            /// ambiguity between the two.
            /// </summary>
            public void Add(string name, params string[] names)
            {
                // Writing Offset as 0 gives the same result as the other overload called with 0.
                // An entry such as { "gender", ... } and an explicit { "inout", 0, ... } end up
                // stored in the same shape. As with the other overload, the array is kept by
                // reference.
                dict.Add(name, new LIST_ITEM { Names = names, Offset = 0 });
            }
            /// <summary>
            /// This is an explicit interface implementation, so it is reached only through
            /// IEnumerable. A foreach over the ListTransforms-typed field uses it because the class
            /// has no public GetEnumerator. It yields boxed KeyValuePair&lt;string, LIST_ITEM&gt;
            /// objects. Dictionary does not promise any enumeration order, so nothing should depend
            /// on the order in which fields are registered.
            /// </summary>
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                // This returns the dictionary's own enumerator. Adding to dict while
                // RegisterTransforms is enumerating would make the next MoveNext throw
                // InvalidOperationException. Nothing in this class adds entries after
                // initialization.
                return dict.GetEnumerator();
            }
        };

        /// <summary>
        /// This table type is for fields whose codes are explicit and may be sparse, negative or
        /// out of order. For example, warehouse_type runs 0, 1, 2, 3, 4, 6, 125, 126, 124. The type
        /// implements IEnumerable for the same collection-initializer reason as ListTransforms, and
        /// each inner { id, label } pair compiles to a call to Add(int, string).
        /// </summary>
        public class IdName : System.Collections.IEnumerable
        {
            /// <summary>
            /// This is the field name passed as the first argument of RegisterIdNameTransform.
            /// Unlike the dictionary table, the list holding IdName objects does not reject a
            /// repeated Name, so a duplicate would simply be registered twice.
            /// </summary>
            public string Name;
            /// <summary>
            /// This list is kept parallel to Names, so index i of both lists forms one pair.
            /// Duplicate ids are not checked and insertion order is kept. For example,
            /// logistics_trace_status lists id 99 between 8 and 9, and it is sent in exactly that
            /// order.
            /// </summary>
            public List<int> Ids = new List<int>();
            /// <summary>
            /// These labels are aligned with Ids. An empty label is stored like any other. For
            /// example, raw_bad_reason pairs id 0 with an empty string, and raw_refund_type has
            /// empty labels for ids 0, 1 and 2 while only id 3 carries text.
            /// </summary>
            public List<string> Names = new List<string>();
            /// <summary>
            /// The constructor sets only the name. Ids and Names start as empty lists from their
            /// field initializers, so an IdName that is given no pairs would register two
            /// zero-length arrays.
            /// </summary>
            public IdName(string name)
            {
                // The name is stored as given, with no check here for null, empty or repeated
                // values.
                Name = name;
            }
            /// <summary>
            /// This method appends to both lists in one call, and that is what keeps them the same
            /// length. Ids and Names are public fields, so adding to one of them directly from
            /// outside would break the index pairing that RegisterIdNameTransform receives.
            /// </summary>
            public void Add(int id, string name)
            {
                Ids.Add(id);
                Names.Add(name);
            }
            /// <summary>
            /// This method enumerates Ids only, boxing each id through the non-generic interface,
            /// and the labels are not part of the enumeration. Nothing in this class enumerates a
            /// single IdName. The method exists so that the type meets the IEnumerable requirement
            /// of collection initializers.
            /// </summary>
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return Ids.GetEnumerator();
            }
        };

        /// <summary>
        /// The type initializer builds this table, and each braced entry becomes one Add call, so a
        /// repeated key fails the whole type before RegisterTransforms can run. Most entries use
        /// the two-argument form and get Offset 0. Traced through Add: gender stores Offset 0 with
        /// three labels, api_logistics_sync_status stores Offset -3 with ten labels, and country
        /// stores a single label. The field is not readonly because RegisterTransforms later sets
        /// it to null.
        /// </summary>
        private static ListTransforms listTransforms = new ListTransforms
        {
            { "warehouse_sub_type", new string[] {"默认","ixbetro","菜鸟"}},
            { "jit_co_mode_type", new string[] {"jit分销","普通jit"}},
            { "goods_type", new string[] {"其它","销售货品","原材料","包装物","周转材料","虚拟商品","固定资产","保修配件","分装箱","周期送货品"}},
            { "period_consign_mode", new string[] {"并行","交替","顺延"}},
            { "period_start_type", new string[] {"即日","指定日期","全年月刊集"}},
            { "api_goods_status", new string[] {"已删除","已上架","已下架"}},
            { "jit_goods_status", new string[] {"下架","上架","终止合作"}},
            { "gender", new string[] {"未确定","男","女"}},
            { "api_goods_type", new string[] {"无","单品","组合装"}},
            { "distribute_type", new string[] {"","平台分配","系统分配"}},
            { "distribute_status", new string[] {"未分配","已分配","取消分配"}},
            { "need_sync_switch", new string[] {"否","是","是(自有平台)"}},
            { "auth_state", new string[] {"未授权","已授权","授权失效","授权停用"}},
            { "guarantee_mode", 1, new string[] {"担保交易","非担保交易","非担保在线交易"}},
            { "pay_status", new string[] {"未付款","部分付款","已付款"}},
            { "delivery_term", 1, new string[] {"款到发货","货到付款","","挂账"}},
            { "is_cod", 1, new string[] {"否","是","否"}},
            { "pay_method", 1, new string[] {"在线支付","现金","银行转账","邮局汇款","预付款","POS刷卡","支付宝","微信支付"}},
            { "trade_refund_status", new string[] {"","申请退款","部分退款","全部退款"}},
            { "order_refund_status", new string[] {"","取消退款","申请退款","待退款","待还原","退款成功","已退"}},
            { "raw_order_refund_status", new string[] {"","取消退款","申请退款","等待退货","等待收货","退款成功","关闭"}},
            { "remark_flag", new string[] {"","红","黄","绿","蓝","紫"}},
            { "invoice_type", new string[] {"无","电子普通发票","增值税普通发票","电子增值税专用发票","纸质普通发票","纸质增值税专用发票","数电增值税普通发票","数电增值税专用发票"}},
            { "trade_from", 1, new string[] {"接口抓取","手工创建","EXCEL导入","复制订单","接口推送","补发订单","PDA选货开单","分销补发订单"}},
            { "salesorder_type", new string[] {"正常货品","虚拟货品","服务"}},
            { "stockpd_mode", new string[] {"单品盘点","货位盘点","明细盘点"}},
            { "stockoutsidewms_type", 1, new string[] {"委外出库","委外入库"}},
            { "stockoutsidewms_mode", new string[] {"到仓自提","快递","干线物流"}},
            { "stocktransfer_mode", new string[] {"单品调拨","货位调拨","明细调拨","","外仓单品调拨（出+入）","单品调拨(出+入)","货位调拨(出+入)","明细调拨(出+入)","单品调拨(仅出库)","货位调拨(仅出库)","明细调拨(仅出库)","自动调拨","外仓明细调拨（出+入）","外仓单品调拨（出+入+接口）","外仓明细调拨（出+入+接口）"}},
            { "suite_print", -1, new string[] {"","组合装明细","组合装以及明细","组合装"}},
            { "payment_refund_error_type", 1, new string[] {"取消","已退款","待撤销"}},
            { "goodsprocess_type", new string[] {"快速生产","分步生产"}},
            { "goodsprocess_goodstype", new string[] {"原料","成品","残次品"}},
            { "goodsprocess_settle_status", new string[] {"不可结算","待结算","部分结算","已结算"}},
            { "evaluate_type", 1, new string[] {"好评","中评","差评"}},
            { "lock_status", new string[] {"未锁定","已锁定","已释放"}},
            { "sn_event_type", 1, new string[] {"采购入库","退货入库","调拨入库","调拨出库","销售出库","驳回","采购退货出库","修改SN","其它入库","其它出库","保修入库","生产入库","生产出库","调整入库","调整出库","撤销出库","非内仓销售出库","非内仓销售出库新生成","盘点入库","盘点出库"}},
            { "bk_pick_print_status", new string[] {"未打印","部分打印","全部打印"}},
            { "gift_time_type", 1, new string[] {"付款时间","登记时间","拍单时间"}},
            { "print_status", new string[] {"未打印","打印中","已打印","无需打印"}},
            { "batch_print_status", new string[] {"未打印","打印中","停止打印","3打印完成","已取消"}},
            { "sc_code_print_status", new string[] {"未打印","打印中","已打印"}},
            { "phone_type", new string[] {"","手机","固话"}},
            { "goods_large_type", -1, new string[] {"非单发件","普通件","普通大件","独立大件","按箱规拆分"}},
            { "goods_validity_type", new string[] {"按天","按月"}},
            { "goods_sn_type", new string[] {"未启用","强序列号","弱序列号"}},
            { "customer_type", new string[] {"普通用户","分销商","线下批发"}},
            { "country", new string[] {"中国"}},
            { "trunc_mode", 1, new string[] {"向上取整","向下取整","四舍五入","按比例"}},
            { "reward_punish_type", new string[] {"","奖励","惩罚"}},
            { "employee_salary_strategy_status", new string[] {"启用","停用"}},
            { "voucher_status", new string[] {"未审核","已审核","已过账","已冲销"}},
            { "refund_type", 1, new string[] {"售前退款","退货","换货","退款不退货","","保价退款"}},
            { "api_refund_type_transform", new string[] {"仅退款","退货退款"}},
            { "refund_source", new string[] {"API抓单","手工建单","Excel导入","分销商推送","供销建单"}},
            { "pay_type", 1, new string[] {"在线转账","现金","银行转账","邮局汇款"}},
            { "notification_type", 1, new string[] {"旺店通通知","异常通知","公司内部通知","员工之间通知"}},
            { "sms_event_type", 1, new string[] {"发货 ","退货入库","换货发出","催未付款","保修单审核","保修单入库","保修单发货","签收[需支持物流追踪]","新建补发","拆分订单发货","开票成功"}},
            { "marketing_plan_type", new string[] {"短信 ","邮件"}},
            { "sms_send_status", new string[] {"待发送","发送中","已发送","发送失败","取消发送"}},
            { "sms_send_type", new string[] {"即时","定时"}},
            { "sms_message_type", new string[] {"营销类型","非营销类型"}},
            { "adjust_order_status", -1, new string[] {"已取消","未确认","待审核","已审核"}},
            { "api_logistics_part_sync", new string[] {"默认","子单拆单发货","数量拆单发货"}},
            { "enable_status", new string[] {"已开启","已停用"}},
            { "api_logistics_sync_status", -3, new string[] {"淘宝线上发货等待判断","淘宝线上发货不可达","淘宝线上发货可达","等待同步","提交运单信息失败","同步失败","同步成功","手动设置为同步成功","手动取消同步","自动取消同步"}},
            { "api_logistics_sync_type", new string[] {"多包裹货品","多包裹物流"}},
            { "alipay_check_status", new string[] {"未对账","部分对账","对账失败","对账成功","设置对账成功"}},
            { "stock_logistics_sync_status", new string[] {"待同步","同步失败","同步成功","物流同步成功","手动设置同步成功"}},
            { "syslog_type", 1, new string[] {"用户登录","属性列表","系统设置","停止店铺授权","仓库","赠品策略","仓库店铺策略设置","物流匹配","备注提取策略","预售日期提取策略","库存同步","回访策略","实施助手","平台货品设置","库存锁定策略","","导出","查看收件人信息","短信策略","供应商货品","密码修改","物流资费","流程图","权限修改","店铺","分销","分销物流资费","分销货品","分销库存同步","活动策略","店铺设置","账号手机号修改","平台优惠关键字提取","供应商","授权码获取","WMS强制发货","货位修改货区","","物流停发区域","物流设置","寄件人信息","货区货位","盲盒策略","冷链包装","收件人区域","订单标签额度","订单标签额度条件","分配策略","发票信息","拣货分组","JIT","货位分配管理","货位分配应用"}},
            { "alarm_type", new string[] {"使用全局设置","不刷新警戒库存","按销售增长率刷新","按历史平均销量刷新","按历史加权平均销量刷新"}},
            { "salesrate_type", new string[] {"使用全局设置","固定增长率","动态增长率"}},
            { "crm_marketing_status", new string[] { "未营销","已营销","停用" } },
            { "crm_prop_attr_type", new string[] { "数值","文字","复选框","时间" } },
            { "hold_stock_type", 1, new string[] { "拍下扣库存","付款扣库存" } },
            { "import_status", new string[] { "处理中","空行","成功","失败" } },
            { "scan_type", new string[] { "未验货","扫描验货","手工验货","快速验货","无需验货","图片验货" } },
            { "asyn_task_type", 1, new string[] { "WMS异步取消单据" } },
            { "asyn_task_target_type", 1, new string[] { "销售出库单","采购单","退换单","其它出库单","其它入库单" } },
            { "from_type", new string[] { "客户邮寄","客户送修" } },
            { "repair_charge_status", -1, new string[] { "待收费","不收费","已收费" } },
            { "refund_way", 1, new string[] { "平台退款","线下退款" } },
            { "count_status", 1, new string[] { "编辑中","已确认","已完成","已取消" } },
            { "allocate_mode", new string[] { "自动分配","指定货位分配","明细分配","","指定批次" } },
            { "store_interface_status", new string[] { "待推送","推送成功","推送失败" } },
            { "store_status", new string[] { "正常","暂停营业","关店" } },
            { "store_goods_status", new string[] { "待上传","上传成功","上传失败" } },
            { "store_type", new string[] {"普通门店","商城","店中店","淘小铺","阿里健康（医院）","阿里健康（医院科室）","仓库"}},
            { "warranty_type", new string[] { "不确定","是","否","延保" } },
            { "logistics_status", new string[] { "待分配","已分配","已完成","有故障","回收失败","待回收","已回收","","手动作废"} },
            { "pre_trade_from", new string[] { "外部推送","系统创建"} },
            { "pre_trade_type", new string[] { "现款销售","销售订单"} },
            { "cs_status", new string[] { "客服不介入","需要客服介入","客服已经介入","客服初审完成","客服主管复审失败","客服处理完成"} },
            { "black_list_type", 1, new string[] { "网名","姓名","电话号码","地址关键字","电话号段","客户编码"} },
            { "black_option", new string[] { "","黑名单","白名单"} },
            { "send_type", new string[] {"标准快递","生鲜速配","冷运宅配","顺丰特惠","电商特惠","顺丰次晨","即日件","电商速配","顺丰宝平邮","顺丰宝挂号","医药常温","医药温控","物流普运","大闸蟹专递","汽配专线","汽配吉运","全球顺","行邮专列","医药专运（常温）","医药专运（温控）","国际特惠-文件","国际特惠-B类包裹","国际特惠-D类包裹","全球顺保税","全球顺商家代理","电商专配"}},
            { "count_type", 1, new string[] { "盘点计数","调拨计数","入库计数","出库计数"} },
            { "count_mode", new string[] { "单品计数","货位计数","明细计数"} },
            { "api_goods_deleted", new string[] { "正常货品","平台删除","手动删除" } },
            { "syn_type", new string[] { "自动","手动" } },
            { "stock_reserve_status", -2, new string[] { "虚拟仓排队","虚拟仓缺货","待分配","已锁定","缺货","已分配待处理","等其它子单","已确认" } },
            { "stock_available_status", new string[] { "正常","缺货","缺货后到货" } },
            { "zone_type", new string[] { "残品区","暂存区","拣货区","备货区","","质检区","暂存区" } },
            { "district_type", new string[] { "","补货片区","拣货片区" } },
            { "use_state", -1, new string[] { "未使用","正常","停用","专用货位" } },
            { "stock_move_type", new string[] {"移位","采购入库上架","补货上架","销退上架","拣货放回","货位清点","拣货下架","货位调优","清点处理","货品归集","其它入库上架","补货下架","补货放回","","","其它下架","其它上架","销退质检上架","补货暂存上架","补货移位","出库单驳回"}},
            { "current_object_type", 1, new string[] { "平台店铺","供应商","客户","物流","员工","生产商" } },
            { "specific_src_order_type", 1, new string[] {"销售订单","调拨单","门店订单","盘点单","生产单","生产成品入库单","维修单","正残转换单","JIT订单","采购单","售前退款","销售退货","JIT退货","采购退货","","","现款销售","现款退货","","其它入库","其它出库","","入库调整单","出库调整单","","","","","","","","移位单","盘亏类型"} },
            { "responsible_object_type", 1, new string[] { "平台店铺","供应商","客户","物流","员工","","员工-审单员","员工-财审员","员工-拣货员","员工-打包员","员工-验货员" } },
            { "purchase_settle_status", new string[] { "不可结算","待结算","部分结算","已结算" } },
            { "purchase_return_settle_status", new string[] { "不可结算","待结算","部分结算","已结算" } },
            { "settle_refund_type", 1, new string[] { "退款不退货","退换货" } },
            { "src_order_type", 1, new string[] {"销售订单","调拨单","门店订单","盘点单","生产单","生产成品入库单","维修单","正残转换单","JIT订单","采购单","售前退款","销售退货","JIT退货","采购退货","","","现款销售","现款退货","","其它入库","其它出库","预入库单","入库调整单","出库调整单","","","","","","","","移位单"} },
            { "current_verify_status", new string[] { "未核销","部分核销","已核销","已冲销","已取消" } },
            { "current_type", 1, new string[] { "应收","应付","预收","预付" } },
            { "inout", 0, new string[] { "变更","入库","出库","记录差值" } },
            { "in_out_type", 0, new string[] {"变更","入库","出库","结算","入库调整","出库调整"}},
            { "fee_type", 1, new string[] { "货款","运费","税款","材料成本差异","其他费用" } },
            { "payment_receipt_type", 1, new string[] { "收款","付款","其他收款","其他付款" } },
            { "operate_type", new string[] { "核销","","反核销","","核销" } },
            { "payment_operate_type", new string[] { "","已取消" } },
            { "raw_payment_status", new string[] { "未确认","已确认","已入账","未关联","已对账" } },
            { "raw_payment_type", new string[] { "其他","收款","退款" } },
            { "pick_order_from", 1, new string[] { "PDA","手工","爆款","前置打印","盲拣" } },
            { "is_return", new string[] { "客户->商家","商家->客户" } },
            { "refund_stockin_status", new string[] { "","待入库","部分入库","全部入库","终止入库" } },
            { "purchase_stockin_status", new string[] { "未入库","部分入库","已入库","停止入库","超量入库","部分-超量入库" } },
            { "purchasereturn_stockout_status", new string[] { "未出库","部分出库","已出库","停止出库"} },
            { "purchase_pay_type", 1, new string[] { "现付","到付","挂账" } },
            { "postfee_pay_type", new string[] { "无","现付","到付","包邮" } },
            { "purchase_platform", new string[] { "无","阿里巴巴" } },
            { "goodscase_type", new string[] { "空闲","拣货放回","销退上架","货品上架" } },
            { "stock_available_type", new string[] { "正常","质检" } },
            { "identical_goods_status", new string[] { "停用","自动检测","自动锁定","人工锁定" } },
            { "goods_defect", new string[] { "无","正品","残品","质检中" } },
            { "model_object_type", new string[] { "无","审单员","财审员","拣货员","打包员","验货员","物流公司" } },
            { "model_type", new string[] { "无","事务","销售订单","销售退货单","其他" } },
            { "task_model_type", new string[] { "无","销售订单","销售退货单","采购单" } },
            { "business_type", new string[] { "个人","企业" } },
            { "tax_type", 1, new string[] { "一般纳税人","小规模纳税人" } },
            { "invoice_order_type", new string[] { "蓝票","红票" } },
            { "invoice_provider_type", new string[] { "普通服务商","电子服务商" } },
            { "invoice_category", new string[] { "纸质发票","电子发票","数电票(全电票)" } },
            { "invoice_type_new", new string[] { "","","增值税普通发票","增值税专用发票" } },
            { "secret_bill_type", new string[] { "号租费","通话费" } },
            { "bean_shell_type", new string[] { "手工执行","接口","自动执行" } },
            { "raw_payment_match_status", new string[] { "未匹配","匹配成功","手工匹配","匹配失败","匹配异常" } },
            { "abnormal_operator_type", 1, new string[] { "验货","称重","发货","打包","拣货出错","包装","驳回","下架" } },
            { "export_type", 1, new string[] { "订单", "订单明细", "出库单", "出库单明细", "原始换货单", "历史退换单", "历史订单", "历史订单明细", "历史销售出库明细", "库存明细", "历史销售出库单", "平台优惠明细", "发货明细账", "库存管理", "货品销售汇总", "原始订单", "退换管理", "分销", "客户档案", "周期送订单明细", "物流单", "物流追踪", "库存台账", "全绩效列表", "", "", "", "所有员工权限", "发货物流明细", "发货物流明细汇总", "虚拟仓库存", "单品销售日统计", "入库明细", "出库明细", "货位分布模板", "虚拟仓销售预测统计（定制）", "事务", "", "虚拟仓库存台账", "委外仓入库明细", "委外仓出库明细", "订单处理耗时统计明细", "", "", "物流追踪明细", "平台货品" } },
            { "export_status", 1, new string[] { "定时中", "正在查询", "正在导出", "正在打包", "完成", "失败", "导出终止", "云盘同步" } },
            { "suite_type", new string[] { "", "否", "是" } },
            { "jit_src_type", new string[] { "系统下载", "手工创建", "拆分生成" } },
            { "jit_stockout_status", new string[] { "未出库","待出库","部分出库","已出库" } },
            { "jit_priority_delivery_name", new string[] { "", "优先发货"} },
            { "jit_logistics_mode", new string[] { "无","汽运", "空运"} },
            { "jit_trade_source", -1, new string[] { "未知来源", "运营专场", "旗舰店"} },
            { "jit_invalid_goods", new string[] { "已匹配", "未匹配" } },
            { "period_type", new string[] { "间隔天数" , "每月几日", "指定星期", "间隔自然月"} },
            { "virtual_ware_trade_status", new string[] { "未知", "未发货", "已发货"} },
            { "create_pick_mode", new string[] { "手工", "自动", "AI", "自动（从头到尾）", "自动（从少到多）"} },
            { "account_log_is_denied", new string[] {"登录成功", "登录失败"} },
            { "flag_name", 1, new string[] {"已短信通知客户", "已联系物流公司", "", "已电话回访客户"} },
            { "score_type", new string[] { "", "单据积分", "波次积分", "阶梯积分"} },
            { "employee_type", new string[] { "", "拣货员", "验货员", "打包员", "补货员" } },
            { "rule_name", 1, new string[] { "发货预警", "发货异常" } },
            { "replace_type", new string[] { "按距离优先", "按库存少优先"} },
            { "check_short_stock", new string[] { "全部换", "缺货换"} },
            { "refund_mask_reject_return", new string[] { "否", "是"} },
            { "provider_type", new string[] { "常规", "档口"} },
            { "purchase_order_type", new string[] { "普通采购单", "档口采购单", "主采购单（成品）", "子采购单（原料）"} },
            { "sms_template_status", new string[] { "无需审核","待审核","审核成功","审核失败" } },
            { "sms_apply_shop", new string[] { "非淘系店铺", "淘系店铺"} },
            { "strategy_type", new string[] { "", "坑位费", "纯佣", "阶梯分佣", "坑位费+分佣", "坑位费+阶梯分佣" } },
            { "strategy_rule", new string[] { "不分佣","销售额", "毛利" } },
            { "strategy_status", new string[] { "已停用","启用中", "待启用" } },
            { "studio_status", new string[] { "待确认", "已确认" } },
            { "blind_box_status", new string[] { "启用", "编辑中", "手动停用", "系统停用" } },
            { "blind_box_time_type", new string[] { "付款时间", "下单时间" } },
            { "card_send_status", new string[] { "待发送","成功", "失败", "发送中","取消发送" } },
            { "fee_project_type", new string[] { "", "订单处理费", "包材费" } },
            { "fee_package_type", new string[] { "全部", "销售包装", "非销售包装" } },
            { "spec_package_type", new string[] { "", "销售包装", "非销售包装" } },
            { "unmarketable_flag", new string[] { "", "是", "是(手动标记)" } },
            { "trade_status", new string[] { "付款","递交","审核","发货","揽收","中转","派送","签收" } },
        };

        /// <summary>
        /// This is a List, not a dictionary, so entries keep their written order and a repeated
        /// field name would be registered twice rather than rejected. Each element is created by
        /// the IdName constructor and then filled by its own nested collection initializer. For
        /// example, new IdName("pick_type") with three pairs yields Ids [0, 1, 2] and a Names list
        /// whose first element is empty, and these later become two arrays of length 3.
        /// </summary>
        private static List<IdName> idNameTransforms = new List<IdName>
        {
            new IdName("raw_bad_reason"){{ 0, "" },{ 1, "无效货品" },{ 2, "货品数量错误" },{ 3, "手机号解密失败/店铺授权失效" },{ 4, "未指定仓库" },{ 7, "自流转拆分失败,存在未指定仓库编码的子单" },{ 8, "无货品" },{ 9, "下单/付款时间不合法" },{ 16, "地址不完整" },{ 32, "无可选物流" },{ 64, "手机/电话号有误" }},
            new IdName("push_platform_status"){{ 0, "待推送" },{ 10, "推送成功" },{ 20, "已发货" },{ 30, "推送失败" },{ 40, "已取消" }},
            new IdName("warehouse_type"){{ 0, "无" },{ 1, "内部" },{ 2, "自流转" },{ 3, "平台" },{ 4, "京东沧海" },{ 6, "抖音云仓" },{ 125, "代发仓" },{ 126, "分销委外仓" },{ 124, "跨境" }},
            new IdName("wms_process_mask"){{ 2, "无需验货" },{ 8, "需要质检" },{ 16, "无需拣货" },{ 32, "无需唯一码" },{ 64, "无需自动打印吊牌" },{ 128, "电子面单不打印" }},
            new IdName("stock_status"){{ -1, "实际库存" },{ 0, "0" },{ 2, "未付款量" },{ 3, "待审核量" },{ 4, "待发货量" },{ 5, "预订量" },{ 6, "异常单量" },{ 7, "销售退货量" },{ 8, "销售退货在途量" },{ 9, "销售换出量" },{ 10, "锁定量" },{ 11, "11" },{ 12, "12" },{ 13, "采购退货量" },{ 14, "采购换货量" },{ 15, "采购换货在途量" },{ 17, "其他待出库量" },{ 18, "其他待入库量" },{ 19, "待质检量" },{ 20, "采购在途量" },{ 21, "待采购量" },{ 22, "采购到货量" },{ 23, "待采购引用量" },{ 30, "待调出量" },{ 31, "待调入量" },{ 32, "调拨在途" },{ 33, "待调拨量" },{ 35, "生产待出库量" },{ 36, "生产待入库量" }},
            new IdName("refund_status"){{ 10, "已取消" },{ 20, "待审核" },{ 30, "已审核" },{ 40, "已推送" },{ 80, "已结算" },{ 81, "待回传" },{ 85, "待过账" },{ 86, "已过账" },{ 87, "成本确认" },{ 90, "已完成" }},
            new IdName("sales_payment_status"){{ 10, "已取消" },{ 20, "待审核" },{ 30, "待结算" },{ 40, "已完成" }},
            new IdName("raw_refund_process_status"){{ 0, "待递交" },{ 15, "已递交" },{ 20, "递交失败" },{ 25, "待回传" },{ 35, "已回传" },{ 40, "已处理" }},
            new IdName("stock_outer_in_type"){{ 0, "调整入库" },{ 2, "调拨入库" },{ 4, "盘点入库" },{ 10, "采购入库" },{ 12, "销退入库" }},
            new IdName("stock_outer_out_type"){{ 0, "调整出库" },{ 2, "调拨出库" },{ 4, "盘点出库" },{ 14, "采购退货出库" }},
            new IdName("stockpd_status"){{ 10, "已取消" },{ 20, "编辑中" },{ 30, "待盘点" },{ 31, "盘点中" },{ 33, "部分盘点" },{ 35, "待结算" },{ 40, "已完成" }},
            new IdName("signature_status"){{ 10, "无需审核" },{ 20, "待审核" },{ 30, "审核失败" },{ 40, "审核成功" }},
            new IdName("sms_signature_source"){{ 0, "企事业单位的全程或简称" },{ 1, "已备案网站" },{ 2, "已上线APP" },{ 3, "公众号或者小程序" },{ 4, "电商平台店铺名" },{ 5, "已注册商标名" }},
            new IdName("stockin_status"){{ 10, "已取消" },{ 20, "编辑中" },{ 30, "待审核" },{ 32, "待推送" },{ 33, "推送失败" },{ 35, "委外待入库" },{ 37, "待质检" },{ 40, "质检待确认" },{ 50, "" },{ 60, "待结算" },{ 70, "暂估结算" },{ 80, "已完成" }},
            new IdName("purchase_cooperate"){{ 1, "建立协同" },{ 2, "协同中" }},
            new IdName("purchase_push_status"){{ 10, "未推送" },{ 20, "待确认" },{ 30, "已推送" },{ 40, "撤回中" },{ 50, "停止中" },{ 60, "已完成" }},
            new IdName("purchase_delivery_status"){{ 10, "未发货" },{ 20, "部分发货" },{ 30, "已发货" }},
            new IdName("stocktransfer_status"){{ 10, "已取消" },{ 20, "编辑中" },{ 30, "待审核" },{ 40, "已审核" },{ 42, "出库单待推送" },{ 44, "出库单推送失败" },{ 50, "调拨中" },{ 62, "入库单待推送" },{ 64, "入库单推送失败" },{ 80, "待结算" },{ 90, "调拨完成" }},
            new IdName("stocktransfer_outin_status"){{ 10, "待出库" },{ 20, "部分出库未入库" },{ 30, "部分出库部分入库" },{ 40, "全部出库未入库" },{ 50, "全部出库部分入库" },{ 60, "已完成" }},
            new IdName("stock_defectchange_status"){{ 10, "已取消" },{ 20, "编辑中" },{ 30, "待审核" },{ 40, "已审核" },{ 45, "待结算" },{ 50, "已完成" }},
            new IdName("stock_defectchange_type"){{ 0, "正转残" },{ 1, "残转正" }},
            new IdName("payment_status"){{ -1, "已取消" },{ 0, "已建单" },{ 2, "已审核" },{ 5, "部分完成" },{ 6, "已冲销" },{ 10, "已完成" }},
            new IdName("order_subtype"){{ 0, "采购-入库货品" },{ 1, "采购-数量非合理差异" },{ 2, "采购-数量合理差异" },{ 3, "采购-价格差异" },{ 4, "采购-结算差异" },{ 10, "销售-出库货品" },{ 11, "销售-应收邮费" },{ 12, "销售-预估应付邮费" },{ 13, "销售-应付邮费调整" },{ 20, "售后-退货应收" },{ 21, "售后-退换损益" },{ 30, "采购退货-出库货品" },{ 31, "采购退货-结算差异" },{ 40, "物流结算-应付邮费" }},
            new IdName("purchasereturn_status"){{ 10, "已取消" },{ 20, "编辑中" },{ 30, "待审核" },{ 40, "已审核" },{ 42, "待推送" },{ 44, "推送失败" },{ 46, "委外待收货" },{ 60, "已完成" }},
            new IdName("goodsprocess_status"){{ 10, "已取消" },{ 20, "编辑中" },{ 30, "待审核" },{ 40, "待领料" },{ 45, "已领料" },{ 50, "执行中" },{ 60, "生产结束" },{ 70, "已完成" },{ 80, "待推送" },{ 90, "委外待加工" }},
            new IdName("process_ext_status"){{ 5, "已取消" },{ 10, "编辑中" },{ 20, "待审核" },{ 30, "待采购物料" },{ 35, "待生产" },{ 40, "生产中" },{ 50, "已完成" }},
            new IdName("process_ext_detail_status"){{ 10, "采购中" },{ 20, "已到货" }},
            new IdName("visit_status"){{ 10, "待回访" },{ 20, "回访结束" },{ 30, "已取消" }},
            new IdName("sn_status"){{ 0, "已取消" },{ 10, "初始录入" },{ 15, "二次录入" },{ 20, "已入库" },{ 30, "已占用" },{ 40, "已出库" }},
            new IdName("sc_code_status"){{ 3, "取消入库" },{ 10, "待入库" },{ 20, "已入库" },{ 30, "已上墙" },{ 40, "拣货下架" },{ 45, "已分货" },{ 50, "已验货" },{ 100, "已出库" }},
            new IdName("sc_code_type"){{ 0, "档口唯一码" },{ 1, "仓内唯一码" }},
            new IdName("adjust_order_type"){{ 0, "手工调整" },{ 1, "采购单调整" },{ 2, "初始化调整" },{ 8, "正残转换调整" }},
            new IdName("asyn_task_status"){{ 0, "待处理" },{ 10, "处理中" },{ 20, "处理失败" }},
            new IdName("repair_status"){{ 10, "已取消" },{ 20, "待审核" },{ 30, "待入库" },{ 35, "部分入库" },{ 40, "待维修" },{ 70, "待发货" },{ 110, "已完成" }},
            new IdName("repair_handle_status"){{ 0, "已处理" },{ 5, "已取消" }},
            new IdName("jit_pick_status"){{ 5, "已取消" },{ 8, "递交中" },{ 10, "待审核" },{ 20, "已审核" },{ 30, "待同步" },{ 40, "已完成" }},
            new IdName("jit_refund_status"){{ 5, "已取消" },{ 10, "待递交" },{ 20, "递交失败" },{ 25, "待审核" },{ 30, "已审核" },{ 33, "待推送" },{ 35, "已推送" },{ 40, "部分入库" },{ 50, "已完成" }},
            new IdName("jit_account_import_status"){{ 10, "待审核" },{ 20, "已审核" }},
            new IdName("jit_account_status"){{ 10, "待收款" },{ 20, "部分收款" },{ 30, "全部收款" }},
            new IdName("pre_stockin_status"){{ 10, "已取消" },{ 20, "已建单" },{ 30, "已关联" },{ 40, "已完成" }},
            new IdName("pick_cart_status"){{ 0, "空闲" },{ 10, "使用中" }},
            new IdName("supply_cart_status"){{ 0, "空闲" },{ 1, "下架中" },{ 2, "待上架" },{ 4, "上架中" }},
            new IdName("pick_cart_type"){{ 0, "普通" },{ 10, "爆款" },{ 20, "档口" }},
            new IdName("pick_order_status"){{ 5, "待拣(已打单)" },{ 10, "待拣(未打单)" },{ 20, "拣货中" },{ 24, "挂起" },{ 30, "待分货" },{ 35, "分货中" },{ 40, "已拣货" },{ 45, "已完成" },{ 50, "已取消" }},
            new IdName("pick_type"){{ 0, "" },{ 1, "爆款" },{ 2, "一筐一种单" }},
            new IdName("logistics_trace_status"){{ -2, "通知失败" },{ -1, "通知成功" },{ 0, "待查询" },{ 1, "待取件" },{ 2, "已取件" },{ 3, "在途中" },{ 4, "待派件" },{ 5, "签收" },{ 6, "拒收" },{ 7, "已处理" },{ 8, "未订阅" },{ 99, "推送失败" },{ 9, "退件中" },{ 10, "已退签" },{ 11, "问题件" },{ 12, "拦截成功" },{ 13, "拦截失败" }},
            new IdName("logistics_trace_intercept_status"){{ 0, "未通知" },{ 1, "通知成功" },{ 2, "通知失败" },{ 3, "拦截成功" },{ 4, "拦截失败" }},
            new IdName("ext_logistics_status"){{ 0, "未签收" },{ 1, "已签收" },{ 2, "无" }},
            new IdName("pre_trade_status"){{ 10, "已取消" },{ 20, "编辑中" },{ 30, "待预约" },{ 40, "已预约" }},
            new IdName("sales_trade_status"){{ 4, "线下退款" },{ 5, "已取消" },{ 6, "待转预订单(待审核)" },{ 7, "待转已完成" },{ 10, "未付款" },{ 12, "待尾款" },{ 15, "等未付" },{ 16, "延时审核" },{ 17, "发货单待递交" },{ 19, "预订单前处理" },{ 20, "审核前处理" },{ 21, "自流转待发货" },{ 22, "待WMS发货回传" },{ 23, "异常订单" },{ 24, "换货预订单" },{ 25, "待处理预订单" },{ 26, "待激活预订单" },{ 27, "待分配预订单" },{ 30, "待客审" },{ 35, "待财审" },{ 40, "审核中" },{ 55, "已审核" },{ 93, "已出库(未出仓)" },{ 95, "已发货" },{ 96, "成本确认" },{ 101, "已过账" },{ 110, "已完成" }},
            new IdName("sales_trade_intel_process_type"){{ 1, "重算赠品策略" },{ 2, "重算赠品策略流程" },{ 3, "重算前N赠品策略" },{ 4, "修改仓库" },{ 5, "修改物流" },{ 6, "添加赠品" },{ 7, "换货" },{ 8, "刷新仓库" },{ 9, "刷新物流" },{ 10, "批量添加客服备注" },{ 11, "批量修改订单标记" },{ 12, "批量修改打印备注" },{ 13, "按重量拆分" },{ 14, "按原始单重算赠品策略" },{ 15, "按体积拆分" },{ 16, "按平台货品规格ID换货" },{ 17, "批量修改打印方式" },{ 18, "批量修改订单标签" },{ 19, "批量驳回审核" },{ 20, "批量取消预售下沉" },{ 21, "批量清除异常" }},
            new IdName("sales_trade_intel_process_status"){{ 0, "未处理" },{ 1, "处理中" },{ 2, "处理完毕" },{ 3, "手动终止" },{ 4, "部分成功" },{ 5, "处理失败" }},
            new IdName("sales_trade_intel_process_detail_status"){{ 0, "未处理" },{ 1, "处理成功" },{ 2, "处理失败" }},
            new IdName("sys_async_process_type"){{ 1, "供销拆分-重量拆分" },{ 2, "供销拆分-体积拆分" },{ 3, "供销拆分-单品自定义拆分" },{ 4, "供销拆分-货品库存不足拆分" }},
            new IdName("sys_async_process_status"){{ 0, "未处理" },{ 1, "处理中" },{ 2, "手动终止" },{ 3, "部分成功" },{ 4, "处理失败" },{ 5, "处理完成" }},
            new IdName("sys_async_process_detail_status"){{ 0, "未处理" },{ 1, "处理成功" },{ 2, "处理失败" }},
            new IdName("sys_batch_operate_type"){{ 1, "递交平台已发货订单" }},
            new IdName("sys_batch_operate_status"){{ 0, "已取消" },{ 1, "未处理" },{ 3, "处理中" },{ 5, "处理完成" }},
            new IdName("stockout_status"){{ 5, "已取消" },{ 10, "待放回" },{ 48, "未确认" },{ 50, "待审核" },{ 51, "缺货" },{ 52, "缺货待入库" },{ 53, "WMS已接单" },{ 54, "获取面单号" },{ 58, "档口锁定" },{ 60, "待分配" },{ 61, "排队中" },{ 63, "待补货" },{ 65, "待处理" },{ 70, "待发货" },{ 73, "爆款锁定" },{ 74, "预打包" },{ 75, "待拣货" },{ 77, "拣货中" },{ 79, "已拣货" },{ 90, "延时发货" },{ 110, "已完成" }},
            new IdName("purchaseorder_status"){{ 10, "已取消" },{ 20, "编辑中" },{ 30, "待审核" },{ 35, "待财审" },{ 40, "已审核" },{ 90, "已完成" }},
            new IdName("purchase_confirm_status"){{ 0, "未到货" },{ 10, "部分到货" },{ 20, "已到货" }},
            new IdName("purchaseapply_status"){{ 5, "已取消" },{ 10, "编辑中" },{ 20, "待确认" },{ 23, "待引用" },{ 25, "部分引用" },{ 30, "已引用" }},
            new IdName("stockinpre_status"){{ 10, "已取消" },{ 20, "待审核" },{ 30, "已审核" },{ 40, "已驳回" },{ 50, "已完成" }},
            new IdName("stockinpre_type"){{ 1, "采购业务单" },{ 2, "调拨业务单" },{ 3, "其他入库业务单" },{ 4, "生产业务单" }},
            new IdName("raw_trade_process_status"){{ 10, "待递交" },{ 15, "部分发货待递交" },{ 20, "已递交" },{ 30, "部分发货" },{ 40, "已发货" },{ 50, "部分结算" },{ 60, "已完成" },{ 70, "已取消" }},
            new IdName("raw_trade_status"){{ 10, "未确认" },{ 20, "待尾款" },{ 30, "待发货" },{ 40, "部分发货" },{ 50, "已发货" },{ 60, "已签收" },{ 70, "已完成" },{ 80, "已退款" },{ 90, "已关闭" }},
            new IdName("stockin_order_type"){{ 2, "调拨入库" },{ 4, "盘点入库" },{ 5, "生产原料入库" },{ 6, "生产成品入库" },{ 7, "保修入库" },{ 8, "正残转换入库" },{ 10, "采购入库" },{ 12, "退货入库" },{ 13, "JIT退货入库" },{ 20, "其它入库" },{ 22, "退货预入库" },{ 23, "调整入库" },{ 33, "初始化入库" }},
            new IdName("stockout_order_type"){{ 1, "销售出库" },{ 2, "调拨出库" },{ 4, "盘亏出库" },{ 5, "生产出库" },{ 8, "正残转换出库" },{ 9, "JIT出库" },{ 14, "采购退货出库" },{ 21, "其它出库" },{ 24, "调整出库" },{ 34, "初始化出库" }},
            new IdName("stock_move_status"){{ 5, "已取消" },{ 10, "待审核" },{ 20, "已审核" }},
            new IdName("stock_collect_status"){{ 10, "已取消" },{ 20, "编辑中" },{ 30, "待归集" },{ 40, "进行中" },{ 50, "已完成" }},
            new IdName("stock_position_optimize_status"){{ 10, "已取消" },{ 20, "编辑中" },{ 30, "待调优" },{ 40, "进行中" },{ 50, "已完成" }},
            new IdName("stock_other_out_status"){{ 1, "编辑中" },{ 10, "待审核" },{ 20, "已审核" },{ 30, "待推送WMS" },{ 40, "已推送WMS" },{ 50, "待出库" },{ 60, "部分出库" },{ 65, "待结算" },{ 70, "已完成" },{ 80, "已取消" }},
            new IdName("stock_other_in_status"){{ 1, "编辑中" },{ 10, "待审核" },{ 20, "已审核" },{ 30, "待推送WMS" },{ 40, "已推送WMS" },{ 50, "待入库" },{ 60, "部分入库" },{ 65, "待结算" },{ 70, "已完成" },{ 80, "已取消" }},
            new IdName("stock_outer_in_status"){{ 10, "已取消" },{ 20, "编辑中" },{ 30, "待审核" },{ 40, "待结算" },{ 50, "已完成" }},
            new IdName("sink_type"){{ 1, "顺丰预售下沉" },{ 2, "仓库预售订单" }},
            new IdName("sink_operation_status"){{ 71, "放行" },{ 72, "退回" },{ 100, "收件人信息确认" }},
            new IdName("sink_return_reason"){{ 1, "订单退款" },{ 2, "收件人信息变更" },{ 3, "货品变更" },{ 4, "已关闭" },{ 5, "自助锁单" }},
            new IdName("sink_receiver_change_status"){{ 0, "待确认" },{ 20, "已确认" }},
            new IdName("stock_outer_out_status"){{ 10, "已取消" },{ 20, "编辑中" },{ 30, "待审核" },{ 40, "待结算" },{ 50, "已完成" }},
            new IdName("settle_order_status"){{ 10, "编辑中" },{ 20, "待审核" },{ 30, "已审核" },{ 40, "已取消" }},
            new IdName("payment_order_status"){{ 10, "编辑中" },{ 20, "待审核" },{ 30, "已审核" },{ 40, "已取消" }},
            new IdName("task_status"){{ 5, "待接收" },{ 10, "处理中" },{ 20, "待审核" },{ 30, "已完成" },{ 40, "已取消" }},
            new IdName("order_type"){{ 1, "销售订单" },{ 2, "调拨单" },{ 3, "现款销售" },{ 4, "盘点单" },{ 5, "生产单" },{ 7, "维修单" },{ 8, "正残转换单" },{ 9, "JIT订单" },{ 10, "采购单" },{ 11, "售前退款" },{ 12, "销售退货" },{ 13, "JIT退货" },{ 14, "采购退货" },{ 16, "采购申请单" },{ 20, "其它入库" },{ 21, "其它出库" },{ 22, "预入库单" },{ 26, "CRM呼叫" },{ 27, "CRM回访" },{ 30, "入库单" },{ 31, "出库单" },{ 32, "移位单" },{ 35, "事务" },{ 60, "JIT实时订单" },{ 70, "虚拟仓锁定" }},
            new IdName("wrong_barcode_type"){{ 1, "货位不可扫" },{ 2, "无此货位" },{ 3, "货位上货品不可扫" },{ 4, "货位货品不匹配" },{ 20, "货品不可扫" }},
            new IdName("package_type"){{ 1, "按重量选择" },{ 2, "按体积选择" },{ 3, "按综合长度选择" }},
            new IdName("supply_status"){{ 0, "已取消" },{ 10, "待上架" },{ 20, "待放回" },{ 30, "已完成" }},
            new IdName("supply_type"){{ 0, "通用" },{ 1, "下架单" },{ 2, "上架单" },{ 3, "预补单" }},
            new IdName("hide_mark"){{ 1, "无需补货" },{ 2, "缺货" },{ 3, "延迟补货" }},
            new IdName("gift_status"){{ 0, "已启用" },{ 1, "编辑中" },{ 2, "手动停用" },{ 3, "系统停用" }},
            new IdName("invoice_status"){{ 4, "已作废" },{ 5, "已取消" },{ 10, "编辑中" },{ 20, "待审核" },{ 25, "红票申请中" },{ 26, "红票申请失败" },{ 35, "导入待确定" },{ 40, "待开票" },{ 45, "线下待开票" },{ 50, "开票中" },{ 60, "开票成功" },{ 65, "待作废" },{ 70, "开票申请失败" },{ 80, "开票失败" },{ 85, "线下开票失败" },{ 90, "待上传发票" },{ 100, "上传失败" },{ 110, "上传发票成功" }},
            new IdName("invoice_period_status"){{ 0, "未开票" },{ 1, "已开票" },{ 2, "已冲红" }},
            new IdName("invoice_platform_type"){{ 1, "阿里电子发票" },{ 201, "金壬普通发票" },{ 401, "百望发票" },{ 402, "航信发票" },{ 403, "百望云数电票" },{ 404, "航信诺诺数电票" },{ 405, "新时代数电票" }},
            new IdName("raw_exchange_status"){{ 10, "换货关闭" },{ 20, "换货待处理" },{ 30, "待买家退货" },{ 40, "已退货" },{ 50, "待买家修改" },{ 60, "待发出换货商品" },{ 65, "换货转退款不退货" },{ 70, "换货转退货" },{ 75, "已发货" },{ 80, "换货成功" }},
            new IdName("raw_exchange_process_status"){{ 10, "待递交" },{ 20, "已递交" },{ 30, "新单递交失败" },{ 35, "变更递交失败" },{ 40, "已取消" },{ 50, "已处理" }},
            new IdName("fenxiao_recharge_status"){{ 10, "已取消" },{ 30, "待审核" },{ 40, "已审核" }},
            new IdName("fenxiao_middle_recharge_status"){{ 20, "已取消" },{ 60, "待审核" },{ 100, "已审核" }},
            new IdName("fenxiao_payment_type"){{ 1, "支付宝" },{ 2, "微信支付" },{ 3, "供销支付" },{ 4, "招行直连" },{ 5, "快钱" },{ 6, "财付通" },{ 7, "现金支付" },{ 8, "银行转账" },{ 9, "快速支付" },{ 10, "其它" },{ 11, "在线支付" }},
            new IdName("fenxiao_payment_method"){{ 0, "线下打款" },{ 1, "在线支付" }},
            new IdName("fenxiao_relation_status"){{ 10, "已撤销" },{ 30, "已拒绝" },{ 50, "待审核" },{ 70, "已生效" },{ 100, "已取消" }},
            new IdName("fenxiao_control_status"){{ -1, "未开启" },{ 0, "待同意" },{ 1, "已同意" },{ 2, "已拒绝" }},
            new IdName("fenxiao_enabled_control_price"){{ 0, "是" },{ 1, "否" }},
            new IdName("fenxiao_source_type"){{ 0, "线上合作" },{ 1, "手工新建" }},
            new IdName("fenxiao_credit_status"){{ 0, "已生效" },{ 1, "已冻结" }},
            new IdName("fenxiao_enabled_type"){{ 0, "未启用" },{ 10, "已启用" },{ 20, "已停用" }},
            new IdName("fenxiao_is_suite"){{ 1, "否" },{ 2, "是" }},
            new IdName("fenxiao_goods_type"){{ 1, "单品" },{ 2, "组合装" }},
            new IdName("fx_leftover_goods_is"){{ 0, "否" },{ 1, "是" }},
            new IdName("fx_left_over_goods_type"){{ 1, "未设置" },{ 2, "临期商品" },{ 3, "过期商品" },{ 4, "残次商品" },{ 5, "二手商品" },{ 6, "过季商品" },{ 7, "其他商品" }},
            new IdName("fenxiao_recharge_type"){{ 1, "供销充值账款" },{ 2, "返点" },{ 3, "扣款" },{ 4, "增加授信" },{ 5, "削减授信" },{ 8, "分销充值账款" }},
            new IdName("fenxiao_origin_type"){{ 10, "供销充值账款" },{ 15, "分销充值账款" },{ 20, "返点" },{ 30, "扣款" },{ 40, "增加授信" },{ 42, "削减授信" },{ 44, "冻结授信" },{ 46, "解冻授信" },{ 101, "订单审核扣款" },{ 102, "供销取消退款" },{ 103, "分销取消退款" },{ 107, "订单调整" },{ 104, "重算邮费" },{ 210, "售后退款" }},
            new IdName("fenxiao_statement_type"){{ 1, "预存款" },{ 2, "授信" },{ 3, "保证金" }},
            new IdName("fx_commission_rule_type"){{ 1, "返佣" },{ 2, "佣金" }},
            new IdName("fx_commission_rule_status"){{ 5, "是" },{ 10, "否" }},
            new IdName("fenxiao_syn_type"){{ 0, "系统自动定时同步" },{ 1, "分销端发起同步" },{ 2, "系统手工同步" }},
            new IdName("fx_statement_operation_status"){{ 0, "待处理" },{ 1, "已处理" }},
            new IdName("fx_statement_status"){{ 0, "正常" },{ 1, "异常" }},
            new IdName("fx_statement_item_status"){{ 10, "未确认" },{ 20, "未付款" },{ 25, "待扣款" },{ 30, "已付款" },{ 80, "已发货" },{ 100, "已完成" },{ 105, "分销取消" },{ 110, "供销取消" },{ 115, "已退款" },{ 120, "已关闭(付款前取消)" }},
            new IdName("fx_auth_mode"){{ 1, "普通推单" },{ 2, "极速推单" },{ 3, "普通推单,极速推单" }},
            new IdName("fx_display_logistics_enable_status"){{ 0, "禁用" },{ 1, "启用" }},
            new IdName("gxmd_relation_status"){{ 0, "待审核" },{ 1, "拒绝合作" },{ 2, "审核通过" }},
            new IdName("gxmd_waybill_source"){{ 1, "菜鸟电子面单" },{ 2, "拼多多电子面单" },{ 4, "菜鸟link电子面单" },{ 6, "拼多多电子面单无店铺" },{ 7, "抖音电子面单" },{ 8, "京东电子面单" },{ 9, "快手电子面单" }},
            new IdName("gxmd_join_type"){{ 0, "加盟" },{ 1, "直营" }},
            new IdName("gxmd_use_status"){{ 0, "启用" },{ 1, "停用" }},
            new IdName("pack_status"){{ 10, "未完成" },{ 11, "超时单据" },{ 15, "延时发货" },{ 16, "已发货" },{ 20, "未结算" },{ 30, "已完成" }},
            new IdName("jit_match_status"){{ 10, "未匹配" },{ 20, "匹配失败" },{ 30, "匹配成功" }},
            new IdName("jit_raw_pick_status"){{ 10, "待递交" },{ 20, "已递交" },{ 30, "部分发货" },{ 40, "已发货" },{ 50, "已完成" },{ 70, "已取消" }},
            new IdName("jit_trade_type"){{ 0, "不核销" },{ 1, "占用中" },{ 2, "系统自动释放" },{ 3, "已核销" },{ 4, "已取消" },{ 5, "JITX核销中" },{ 6, "JITX已核销" },{ 10, "取消中" }},
            new IdName("packno_status"){{ 0, "未入库" },{ 1, "已装箱" },{ 2, "已入库" },{ 3, "已上架" },{ 4, "已开箱" },{ 5, "空箱" },{ 10, "已出库" }},
            new IdName("pack_operate_type"){{ 1, "入库" },{ 2, "出库" },{ 3, "货品上架" },{ 4, "货品下架" },{ 5, "补货上架" },{ 6, "补货下架" },{ 7, "新建" },{ 8, "清点" },{ 9, "更新" },{ 10, "移位" },{ 11, "打印" }},
            new IdName("gift_type"){{ 1, "自动赠送" },{ 2, "手工赠送" },{ 4, "回购赠送" },{ 8, "平台赠送" },{ 32, "阶梯满赠" },{ 64, "CRM追加赠送" }},
            new IdName("ebill_api"){{ 0, "纸质面单" },{ 1, "线下热敏" },{ 2, "菜鸟电子面单(淘宝云栈)" },{ 3, "京东无界" },{ 4, "拼多多金虹桥" },{ 5, "区域零售" },{ 6, "云集电子面单" },{ 11, "唯品JIT电子面单" },{ 16, "ASCP电子面单" },{ 18, "抖音电子面单" },{ 19, "得物品牌直发" },{ 20, "快手电子面单" },{ 21, "美团电子面单" },{ 22, "唯品MP电子面单" },{ 23, "商家仓自营配电子面单" },{ 17, "菜鸟集货电子面单" },{ 24, "鲸灵电子面单" },{ 25, "腾讯荟聚电子面单" },{ 26, "华为商城电子面单" },{ 27, "小红书电子面单" },{ 28, "视频号电子面单" },{ 29, "有赞电子面单" },{ 30, "爱库存电子面单" },{ 31, "京东工业上门" }},
            new IdName("stockout_logistics_order_status"){{ 10, "待发货" },{ 15, "延迟发货" },{ 20, "待结算" },{ 30, "已结算" },{ -10, "已失效" }},
            new IdName("virtual_warehouse_order_status"){{ 10, "编辑中" },{ 20, "待审核" },{ 25, "待自动审核" },{ 30, "已审核" },{ 40, "审核失败" },{ 90, "已取消" } },
            new IdName("virtual_warehouse_lock_strategy_status"){{ 0, "未启用" },{ 1, "已启用" },{ 2, "已停用" } },
            new IdName("daily_status"){{ 0, "待确认" },{ 1, "已确认" } },
            new IdName("invoice_auto_status"){{ 0, "待开票" },{ 5, "等待重开" },{ 10, "开票失败" },{ 20, "已删除" } },
            new IdName("invoice_auto_type"){{ 0, "自动开票" },{ 1, "冲红发票" },{ 2, "冲红并重开" } },
            new IdName("virtual_warehouse_order_type"){{ 1, "锁定分配" },{ 2, "释放出库" },{ 3, "虚拟仓间调拨" },{ 4, "采购入库" }},
            new IdName("award_order_status"){{ 0, "待赠送" },{ 1, "赠送失败" },{ 2, "赠送成功" } },
            new IdName("award_bad_reason"){{ 0, "" },{ 1, "未中奖" },{ 2, "未维护活动策略" },{ 3, "子单未下载或未递交" },{ 4, "子单退款或取消" },{ 5, "未找到合适的订单" } },
            new IdName("calc_weight_method"){{ 0, "无" },{ 1, "实际重量" },{ 2, "抛重比" } },
            new IdName("performance_rule_status"){{ 0, "启用" },{ 1, "停用" } },
            new IdName("special_price_rule_enabled"){{ 0, "未启用" },{ 10, "已启用" },{ 20, "已停用" } },
            new IdName("wms_platform"){{ 1, "奇门" },{ 3, "虎符" },{ 69, "抖音云仓" } },
            new IdName("invoice_auto_make_node"){{ -1, "系统默认" },{ 0, "不自动开票" },{ 1, "订单发货" },{ 2, "确认收货" } },
            new IdName("invoice_trade_type"){{ -1, "系统默认" },{ 0, "平台申请电子发票的订单" },{ 1, "标记需要开发票的订单" },{ 2, "所有订单" } },
            new IdName("goods_condition_eval"){{ 0, "等于" },{ 1, "多于" },{ 2, "少于" } },
            new IdName("video_order_type"){{ 0, "出库验货" },{ 1, "销退快速入库" },{ 2, "打包登记" },{ 3, "以货找单" },{ 4, "一单一货验货" } },
            new IdName("invoice_make_dimension"){{ -1, "系统默认" },{ 0, "系统订单" },{ 1, "原始订单" } },
            new IdName("invoice_auto_setting"){{ -1, "系统默认" },{ 0, "否" },{ 1, "是" } },
            new IdName("attach_type"){{ 0, "手动关联" },{ 1, "强制关联" },{ 2, "拆分关联" },{ 3, "自动关联" } },
            new IdName("delay_strategy_status"){{ 1, "待启用" },{ 2, "(已启用过)过期" } },
            new IdName("pre_gift_status"){{ 0, "停用" },{ 1, "启用" },{ 2, "执行中" },{ 3, "已执行" },{ 4, "已释放" }},
            new IdName("video_plan_type"){{ 0, "ixbetro" },{ 1, "海康威视" } },
            new IdName("supplement_status"){{ 0, "待计算" },{ 5, "重算失败" },{ 6, "无需补赠" },{ 10, "待补发" },{ 15, "补发失败" },{ 20, "已补发" },{ 30, "终止补赠" } },
            new IdName("is_have_right"){{ 0, "无权限" },{ 1, "有权限" } },
            new IdName("is_disabled"){{ 0, "否" },{ 1, "是" } },
            new IdName("is_pre_package"){{ 0, "否" },{ 1, "是" } },
            new IdName("alloc_more_zone"){{ 0, "否" },{ 1, "是" } },
            new IdName("stock_query_allocation_disabled"){{ 0, "否" },{ 1, "是" } },
            new IdName("stock_query_allocation_mode"){{ 0, "货品" },{ 1, "全局" },{ 2, "品牌" } },
            new IdName("stock_query_allocation_range"){{ 0, "指定单据" },{ 1, "所有单据" } },
            new IdName("wall_status"){{ 0, "空闲中" },{ 10, "使用中" },{ 20, "满墙" } },
            new IdName("basket_status"){{ 0, "空闲中" },{ 10, "使用中" },{ 20, "满筐" }},
            new IdName("ext_order_type"){{ 1, "正常销售" },{ 2, "退货" },{ 3, "换货" }},
            new IdName("daily_payment_type"){{ 0, "收入" },{ 1, "支出" } },
            new IdName("oa_msg_type"){{ 1, "订单" },{ 5, "仓库" },{ 10, "店铺" },{ 15, "物流" },{ 20, "委外仓" },{ 25, "分销" },{ 30, "其他" },{ 40, "服务市场" },{ 45, "采购" },{ 50, "账款" } },
            new IdName("push_type"){{ 0, "未推送" },{ 1, "推送成功" },{ 2, "推送失败" } },
            new IdName("uc_stock_sync"){{ 0, "未推送" },{ 1, "推送成功" } },
            new IdName("raw_consign_bad_reason"){{ 0, "" },{ 1, "无效货品" },{ 2, "等待订单下载" },{ 3, "其他" },{ 4, "未完成分单" } },
            new IdName("raw_consign_hold_status"){{ 0, "" },{ 1, "禁止发货" },{ 2, "第一次分单完成" },{ 3, "第二次分单完成" }},
            new IdName("raw_consign_logistics_status"){{ 0, "待审核" },{ 1, "仓库已接单" },{ 2, "已取消" } },
            new IdName("raw_consign_process_status"){{ 5, "已取消" },{ 10, "待递交" },{ 15, "递交失败" },{ 20, "已递交" } },
            new IdName("statistic_page_type"){{ 1, "销售出库明细" },{ 2, "订单明细" },{ 3, "库存台账" },{ 4, "出库明细" },{ 5, "入库明细" },{ 6, "虚拟仓库存" },{ 7, "发货明细账" },{ 8, "单品销售日统计" },{ 9, "销售出库单" } },
            new IdName("export_cycle_type"){{ 1, "每周" },{ 2, "每月" } },
            new IdName("anchor_status"){{ -1, "停用" },{ 0, "启用" } },
            new IdName("anchor_role"){{ 0, "主播" },{ 1, "其他" },{ 2, "助播" },{ 3, "场控" },{ 4, "运营" }},
            new IdName("live_source_type"){{ 0, "无" },{ 1, "自营" },{ 2, "分销" } },
            new IdName("anchor_create_type"){{ 0, "自动创建" },{ 1, "手动创建" } },
            new IdName("offline_fx_record_status"){{ 0, "执行中" },{ 1, "已完成" },{ 2, "执行失败" } },
            new IdName("offline_fx_record_detail_status"){{ 0, "执行中" },{ 1, "成功" },{ 2, "失败" } },
            new IdName("gx_refund_record_status"){{ 0, "执行中" },{ 1, "已完成" },{ 2, "执行失败" } },
            new IdName("gx_refund_record_detail_status"){{ 0, "执行中" },{ 1, "成功" },{ 2, "失败" } },
            new IdName("aftersale_sipplement_status"){{ 6, "待商家同意" },{ 8, "待商家发货" },{ 10, "待确认收货" },{ 13, "商家已发货" },{ 14, "补寄成功" },{ 27, "商家拒绝" },{ 28, "售后关闭" }},
            new IdName("position_goods_type"){{ 0, "一位一品" },{ 1, "一位多品" } },
            new IdName("goods_position_type"){{ 0, "一品一位" },{ 1, "一品多位" } },
            new IdName("move_default_position_type"){{ -1, "--" },{ 0, "绑定目标货位" },{ 1, "保留源货位" },{ 2, "更换目标货位为默认货位" },{ 3, "不变更默认货位关系" } },
            new IdName("no_default_position_type"){{ -1, "--" },{ 0, "不自动绑定" },{ 1, "自动绑定" } },
            new IdName("uc_agent_push_status"){{ 0, "未推送" },{ 1, "推送中" },{ 2, "推送成功" },{ 3, "推送失败" },{ 4, "停用或删除" },{ 5, "店铺解约或停用" }},
            new IdName("agent_1688_push_status"){{ 0, "未推送" },{ 1, "推送中" },{ 2, "推送成功" },{ 3, "推送失败" },{ 4, "店铺解约或停用" }},
            new IdName("x_zone_type"){{ 1, "拣货非预打包区" },{ 2, "拣货预打包区" },{ 3, "备货区" },{ 4, "暂存区" },{ 5, "未知货位" },{ 6, "发货暂存位" },{ 7, "残品区" },{ 8, "其它" }},
            new IdName("trade_quick_operate_type"){{ 1, "审单助手-快速审核" },{ 2, "审单助手-快速合并" },{ 3, "审单助手-快速拆分" },{ 4, "审单助手-快速换货" }},
            new IdName("trade_operate_range"){{ 0, "选中订单" },{ 1, "筛选订单" },{ 2, "所有订单" },{ 3, "订单常用搜索分组" }},
            new IdName("trade_quick_operate_status"){{ 0, "待处理" },{ 1, "处理中" },{ 2, "手动停止" },{ 3, "处理完成" }},
            new IdName("trade_quick_operate_detail_status"){{ 0, "失败" },{ 1, "成功" }},
            new IdName("ladder_rule_status"){{ 0, "启用" },{ 1, "编辑中" },{ 2, "手动停用" },{ 3, "系统停用" }},
            new IdName("package_rule_status"){{ 0, "已启用" },{ 1, "编辑中" },{ 2, "已停用" }},
            new IdName("ladder_rule_time_type"){{ 0, "付款时间" },{ 1, "拍单时间" }},
            new IdName("notice_scene_type"){{ 1, "补发" },{ 2, "修改地址" },{ 3, "延迟发货" } },
            new IdName("ext_purchase_payment_status"){{ 10, "编辑中" },{ 20, "已编辑" } },
            new IdName("ext_purchase_account_bill_status"){{ -1, "已取消" },{ 0, "" },{ 10, "编辑中" },{ 20, "待一审" },{ 30, "待二审" },{ 40, "待三审" },{ 50, "待四审" },{ 60, "待五审" },{ 70, "待付款" },{ 80, "部分付款" },{ 90, "付款完成" }},
            new IdName("ext_purchase_account_bill_print_status"){{ 0, "未打印" },{ 1, "已打印" } },
            new IdName("ext_purchase_account_purchase_type"){{ 0, "外加工" },{ 1, "外购" } },
            new IdName("ext_purchase_account_bill_type"){{ 0, "采购付款" } },
            new IdName("ext_purchase_account_bill_check_step"){{ 20, "待1级审核" },{ 30, "待2级审核" },{ 40, "待3级审核" },{ 50, "待4级审核" },{ 60, "待5级审核" },{ 70, "待付款" },{ 80, "部分付款" },{ 90, "付款完成" }},
            new IdName("supplement_exception_status"){{ 0, "" },{ 1, "匹配失败" },{ 2, "部分失败" } },
            new IdName("deposit_supplement_rule_status"){{ 0, "编辑中" },{ 1, "启用" },{ 5, "停用" } },
            new IdName("supplement_match_status"){{ 1, "匹配失败" },{ 2, "部分成功" },{ 3, "匹配成功" },{ 4, "人工匹配" } },
            new IdName("credit_term_log_type"){{ 0, "账期设置" },{ 1, "冻结账期" },{ 2, "解冻账期" } },
            new IdName("strategy_policy_type"){{ 1, "订单仓库" },{ 2, "订单物流" },{ 3, "订单标签" },{ 4, "订单标记" },{ 5, "订单换货" } },
            new IdName("print_order_type"){{ 1, "发货单" }, { 2, "物流单" }, { 4, "分拣波次" }},
            new IdName("custom_split_mode"){{ 1, "只拆一次" },{ 2, "循环拆分" },{ 3, "数量不等不拆分" } },
            new IdName("wms_sn_order_type"){{ 24, "采购入库" },{ 27, "调拨入库" },{ 23, "退货入库" },{ 40, "退货预入库" },{ 32, "生产入库" },{ 29, "其他入库" },{ 35, "JIT入库" },{ 2, "销售出库" },{ 26, "调拨出库" },{ 25, "采购退货出库" },{ 31, "生产出库" },{ 28, "其他出库" },{ 34, "JIT出库" }},
            new IdName("raw_refund_type"){{ 0, "" },{ 1, "" },{ 2, "" },{ 3, "0秒退" }},
            new IdName("intercept_status"){{ 1, "申请拦截" },{ 2, "拦截成功" },{ 3, "拦截失败" },{ 5, "拦截卖家确认签收" },{ 6, "拦截卖家拒绝签收" } },
            new IdName("intercept_investor"){{ 1, "平台出资" },{ 2, "商家出资" } },
            new IdName("fail_success_status"){{ 1, "成功" },{ 2, "失败" } },
        };


        /// <summary>
        /// The runtime runs the type initializer on first use of the class, so both tables are
        /// filled before this body starts. The method makes one extern call per field: first for
        /// every dictionary table, then for every id/name table. It must run at most once, because
        /// it clears both fields when it finishes.
        /// </summary>
        public static void RegisterTransforms()
        {
            // The loop variable's type matches the boxed items produced by the ListTransforms
            // enumerator, and the compiler inserts a cast for each one. A different declared type
            // would still compile but would throw InvalidCastException at run time.
            foreach (KeyValuePair<string, LIST_ITEM> transform in listTransforms)
            {
                // The stored LIST_ITEM fields are forwarded unchanged. For delivery_term, the call
                // is RegisterDictionaryTransform("delivery_term", 1, arr), where arr has four
                // elements and its third element is an empty string. No copy is made, so the host
                // receives the same array the initializer created.
                RegisterDictionaryTransform(transform.Key, transform.Value.Offset, transform.Value.Names);
            }
            // This drops the class's reference to the dictionary once every entry has been passed
            // on. After this line, a second call to RegisterTransforms throws
            // NullReferenceException at the first foreach, before any further registration
            // happens.
            listTransforms = null;
            // This loop starts only if the dictionary loop finished without an exception. If an
            // extern call throws in the first loop, listTransforms is not cleared, this loop never
            // runs and idNameTransforms keeps its contents.
            foreach (var transform in idNameTransforms)
            {
                // ToArray copies each list into a new array, so the host receives arrays of equal
                // length in declaration order that are independent of the lists. For
                // warehouse_type, the keys are [0, 1, 2, 3, 4, 6, 125, 126, 124] with nine labels
                // in matching positions.
                RegisterIdNameTransform(transform.Name, transform.Ids.ToArray(), transform.Names.ToArray());
            }
            // This field is cleared last, so after a successful call both static fields are null.
            // The registration cannot then be repeated from this class.
            idNameTransforms = null;
        }
    }

}
