/*
 * Manages goods categories through a category tree window, an attribute editor and a per-shop
 * platform category window. The main window binds the tree from the database. Selecting a node
 * loads its washing label and attribute list. Buttons create, rename or delete nodes by editing
 * them inline in the tree, and a leaf opens CategoryAttributeEdit with an AttributesParams; that
 * editor closes with 1 after saving, so the caller refreshes its list. Inline edits are committed
 * when the edited option loses focus, and editContent holds the name from before editing so Escape
 * or a failed save can restore it. PlatfromCategoryWindow shows one shop's platform category tree
 * and saves either a commission factor or an inherit-from-parent setting for the current node
 * through its Save helper.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;
using System.Windows.Forms;

namespace LorreZo.Control
{
    /// <summary>
    /// 商品类目
    /// </summary>
    [Window(View = "goods/goods_category/goods_category.html",
        Title = "商品类目", Style = Style.WS_DLGFRAME,
        Width = 500, Height = 420)]
    public class GoodsCategoryWindow : BaseWindow<object>
    {
        /// <summary>
        /// 叶子节点
        /// </summary>
        private const int LEAF = 1;
        /// <summary>
        /// 非叶子节点
        /// </summary>
        private const int NON_LEAF = 0;
        /// <summary>
        /// 全部类目根节点ID
        /// </summary>
        private const int CATEGORY_ID_ALL = 0;

        /// <summary>
        /// Name of the node as it was when renaming began. It stays empty for a new node, which is
        /// how Escape and a failed save tell a new node (destroy it) from a renamed one (restore
        /// the old name).
        /// </summary>
        private string editContent = string.Empty;

        /// <summary>
        /// 加载窗口
        /// </summary>
        protected override void OnLoad()
        {
            // The attribute list is bound later, by OnLoadAttributes, once a node is selected.
            RefreshCategoryTree();
        }

        /// <summary>
        /// 卸载窗口
        /// </summary>
        protected override void OnUnload()
        {
        }

        /// <summary>
        /// 刷新类目树
        /// </summary>
        private void RefreshCategoryTree()
        {
            Element root = Q("#category_tree");

            // Existing nodes are removed before rebinding, so the tree shows only what the query
            // returns.
            root.Clear(true);

            // The handlers below read rec_id, is_leaf, washing_label and path data and the
            // data-cid attribute from the options bound here.
            root.DbBindTree("goods.Category.getTree2");
        }

        /// <summary>
        /// 下载类目属性
        /// </summary>
        [SelectChanged("#category_tree")]
        private void OnLoadAttributes()
        {
            Element e = Q("#category_tree option:checked");
            int cat_id = e.GetData<int>("rec_id");
            // The root node has rec_id 0, so selecting it leaves the washing label and attribute
            // list as the previous node loaded them.
            if (cat_id != CATEGORY_ID_ALL)
            {
                // The label comes from the node's data, not from a fresh query;
                // OnSelectGoodsWashingMark rebinds the tree after saving a label, which keeps this
                // value current.
                Q("[field=washing_label]").SetValue(e.GetData<string>("washing_label", string.Empty), true);
                Q("#category_attributes_list").DbBind("goods.Category.getAttributeList", cat_id, true);
            }
        }
        /// <summary>
        /// 添加类目属性
        /// </summary>
        [Click("#btn_add_attribute_info")]
        public void AddAttributeInfo()
        {
            Element sel = Q("#category_tree option:checked");
            // Attributes belong only to leaf categories, so a missing selection or a group node is
            // refused.
            if (sel == null || sel.GetData<int>("is_leaf") == NON_LEAF)
            {
                Alert("请先选中一个叶子类目!");
                return;
            }

            AttributesParams attrParams = new AttributesParams();
            attrParams.CatId = sel.GetData<int>("rec_id", 0);
            // Cid matters only for inserts: CategoryAttributeEdit writes it into the cid field
            // when AttrId is 0.
            attrParams.Cid = sel.Attr("data-cid").ToString();

            // AttrId stays 0, which puts the editor in insert mode; the editor ends with
            // EndDialog(1), which equals IDOK, after a save.
            if (this.DoModal<CategoryAttributeEdit, AttributesParams>(null, attrParams) == IDOK)
            {
                //重新刷新列表
                Q("#category_attributes_list").DbRefresh();
            }
        }

        /// <summary>
        /// 新建类目
        /// </summary>
        [Click("#btn_new_category")]
        private void NewCategory()
        {
            // A group node, which can hold further categories.
            AddCategory(false);
        }

        /// <summary>
        /// 新建叶子类目
        /// </summary>
        [Click("#btn_new_leaf_category")]
        private void NewLeafCategory()
        {
            // A leaf node, which can hold attributes; AddCategory refuses to create children under
            // it.
            AddCategory(true);
        }
        /// <summary>
        /// 添加类目
        /// </summary>
        /// <param name="isLeaf"></param>
        private void AddCategory(bool isLeaf)
        {
            // New nodes go under the selected group node. With nothing selected they go under the
            // root option (value 0), and if that is absent nothing happens.
            Element sel = Q("#category_tree option:checked");
            if (sel != null)
            {
                if (sel.GetData<int>("is_leaf") == LEAF)
                {
                    Alert("只能在分组节点下创建类目！");
                    return;
                }
            }
            else
            {
                sel = Q("#category_tree option[value='0']");
                if (sel == null) return;
            }

            // An empty editContent marks this edit as a new node, so Escape destroys it instead of
            // restoring a name.
            editContent = string.Empty;
            string leaf = isLeaf ? LEAF.ToString() : NON_LEAF.ToString();

            // The new option has no rec_id, so OnLostEditFocus reads 0 and inserts it. The edit
            // attribute makes the OnKeyDown and OnLostEditFocus handlers apply, and focusing the
            // first child opens the name for typing.
            new Element("option", null)
                .SetAttr("edit", string.Empty, true)
                .SetData("is_leaf", leaf, true)
                .AppendTo(sel, true)
                .SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED, 0, true)
                .Child(0)
                .SetState(ElementState.STATE_FOCUS, 0, true);
        }

        /// <summary>
        /// 修改类目
        /// </summary>
        [Click("#btn_modify")]
        [Event(Code = 1, Cmd = 0x10005, Target = "#category_tree option")]
        private void OnModify()
        {
            // Cleared first so that a refused request does not leave an earlier name behind.
            editContent = string.Empty;
            Element sel = Q("#category_tree option:checked");
            if (sel == null)
            {
                Alert("请选择要编辑的类目!");
                return;
            }
            int id = sel.GetData<int>("rec_id", 0);
            if (id == CATEGORY_ID_ALL)
            {
                Alert("根类目不可修改名称!");
                return;
            }
            if (sel.Test("#category_tree option[value='0']")) return;
            // The node keeps its rec_id, so losing focus sends an update rather than an insert.
            Element text = sel.SetAttr("edit", string.Empty, true)
                .SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED, 0, true)
                .Child(0).SetState(ElementState.STATE_FOCUS, 0, true);

            // Selecting all the text lets typing replace the old name at once.
            text.Xcall("selectAll", true);

            // A non-empty stored name is what marks this edit as a rename for Escape and for
            // failed saves.
            editContent = text.StringValue.Trim();
        }

        /// <summary>
        /// 编辑类目名称编辑框的回车和ESC事件
        /// </summary>
        /// <param name="e"></param>
        /// <param name="evt"></param>
        /// <returns></returns>
        [KeyDown("#category_tree option[edit]")]
        private bool OnKeyDown(Element e, KeyArguments evt)
        {
            // Enter commits through the same path as losing focus; returning true marks the key as
            // handled.
            if (evt.KeyCode == (char)Keys.Enter)
            {
                OnLostEditFocus(e);
                return true;
            }
            if (evt.KeyCode == (char)Keys.Escape)
            {
                // On a rename, Escape restores the stored name and leaves edit mode; on a new node
                // (editContent empty), the unsaved option is destroyed.
                if (!string.IsNullOrEmpty(editContent))
                {
                    e.RemoveAttr("edit", true);
                    e.Child(0).SetValue(editContent, true);
                }
                else e.Destroy(true, true);
                return true;
            }
            // Other keys go on to the editor.
            return false;
        }

        /// <summary>
        /// 失去焦点保存修改和新建
        /// </summary>
        /// <param name="el"></param>
        [LostFocus("#category_tree option[edit]")]
        private void OnLostEditFocus(Element el)
        {
            // Commits both new and renamed nodes; this runs when focus is lost or when Enter is
            // pressed.
            string content = el.Child(0).Text.Trim();
            // The node is kept in edit mode with focus returned, so the user must type another
            // name.
            if (content == "全部")//避免与树形控件的全部节点的冲突
            {
                Alert("存在同名节点！");
                el.SetAttr("edit", string.Empty, true).SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED, 0, true)
                    .Child(0).SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            // A new node has no rec_id and reads as 0; parent_id, is_leaf and the parent's
            // data-path are sent with the insert.
            int id = el.GetData<int>("rec_id");
            int parent_id = el.Parent.GetData<int>("rec_id");
            int is_leaf = el.GetData<int>("is_leaf");
            string path = el.Parent.Attr("data-path");
            // An empty name on a new node discards it silently, while an empty name on an existing
            // node restores the old name and keeps editing.
            if (string.IsNullOrEmpty(content) && id == 0)
            {
                el.Destroy(true, true);
                return;
            }
            if (string.IsNullOrEmpty(content))
            {
                Alert("内容不能为空,请重新输入！");
                el.Child(0).SetValue(editContent, true);
                el.SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED, 0, true)
                    .Child(0).SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            // Edit mode is dropped before the database call and turned back on in the catch block
            // if the call fails.
            el.RemoveAttr("edit", true);
            try
            {
                if (id != 0)
                {
                    DB.Exec("goods.Category.updateCategoryName", id, content);
                }
                else
                {
                    // The result is read as a dictionary holding rec_id, cid and path. These are
                    // written onto the option so later renames, deletes and attribute edits
                    // address the new row without rebinding the tree.
                    IDictionary<string, object> rt = DB.Call("goods.Category.insert", new { name = content, is_leaf, parent_id, path })
                        as IDictionary<string, object>;
                    el.SetAttr("rec_id", rt["rec_id"], true)
                        .SetAttr("data-cid", rt["cid"].ToString(), true)
                        .SetAttr("data-rec_id", rt["rec_id"].ToString(), true)
                        .SetData("path", rt["path"].ToString(), true);
                }
            }
            catch (DbException e)
            {
                // On a database error the duplicate-name message is shown, a rename gets its old
                // name back, and the node returns to edit mode for another try.
                ShowException(e, "存在同名节点！");
                if (!string.IsNullOrEmpty(editContent))
                {
                    el.Child(0).SetValue(editContent, true);
                }
                el.SetAttr("edit", string.Empty, true).SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED, 0, true)
                    .Child(0).SetState(ElementState.STATE_FOCUS, 0, true);
            }
        }

        /// <summary>
        /// 删除类目
        /// </summary>
        [Click("#btn_delete")]
        private void OnClickDelete()
        {
            Element sel = Q("#category_tree option:checked");
            if (sel == null)
            {
                Alert("请选中要删除的类目!");
                return;
            }
            int cat_id = sel.GetData<int>("rec_id");
            // Node 0 is the root of all categories and cannot be deleted.
            if (cat_id == CATEGORY_ID_ALL)
            {
                Alert("不可以删除全部类目!");
                return;
            }
            string name = sel.Child(0).GetText();
            // The '\n' passed as argument 0 breaks the message line before the question that names
            // the node.
            if (!Confirm(string.Format("删除类目会删除下面所有的子类目和属性!同时解除货品类目绑定。{0}确定删除类目[{1}]么?", '\n', name))) return;

            try
            {
                DB.Call("goods.Category.deleteCategory", cat_id);
            }
            catch (DbException e)
            {
                ShowException(e);
                return;
            }
            // The tree is rebound only after a successful delete, so the removed subtree
            // disappears.
            RefreshCategoryTree();
        }

        /// <summary>
        /// 下载叶子类目的属性
        /// </summary>
        [Click("#btn_download")]
        private void OnClickDownload()
        {
            Element sel = Q("#category_tree option:checked");
            string cid = null;
            if (sel != null)
            {
                int is_leaf = sel.GetData<int>("is_leaf");
                if (is_leaf != LEAF)
                {
                    Alert("请选择叶子类目!");
                    return;
                }
                // Properties are downloaded per platform category, identified by the leaf's
                // data-cid.
                cid = sel.Attr("data-cid");
            }
            else
            {
                Alert("请选择类目!");
                return;
            }
            // A data-cid containing the text "cid" is treated as a custom category, which has
            // nothing to download.
            if (cid != null && cid.Contains("cid"))
            {
                Alert("自定义类目不可以下载!");
                return;
            }
            int shop_id = 0;
            ShopSelectParams param = new ShopSelectParams();
            param.ExcludePlatformId = 1;
            // Cancelling the shop picker aborts the download.
            if (this.DoModal<ShopSelectWindow, ShopSelectParams>(null, param) == IDOK)
            {
                shop_id = param.ShopId;
            }
            else return;
            try
            {
                // Unlike DownloadCategory, this does not rebind the tree afterwards.
                DB.Call("goods.Category.downloadCategoryProps", shop_id, cid);
            }
            catch (DbException e)
            {
                ShowException(e);
                return;
            }
            Alert("下载成功");
        }

        /// <summary>
        /// 按已有类目下载
        /// </summary>
        [Click("#btn_download_category")]
        private void DownloadCategory()
        {
            int shop_id = 0;
            ShopSelectParams param = new ShopSelectParams();
            param.ExcludePlatformId = 1;
            if (this.DoModal<ShopSelectWindow, ShopSelectParams>(null, param) == IDOK)
            {
                shop_id = param.ShopId;
            }
            else return;
            try
            {
                // Only the shop id is sent, with no category; the tree is rebound afterwards so
                // that the downloaded categories appear.
                DB.Call("goods.Category.downloadAccordingExistsCid", shop_id);
            }
            catch (DbException e)
            {
                ShowException(e);
                return;
            }
            Alert("下载成功!");
            RefreshCategoryTree();
        }


        /// <summary>
        /// 修改类目详情
        /// </summary>
        /// <param name="e"></param>
        [MouseDblClick("#category_attributes_list > tr")]
        private void ModifyAttributeInfo(Element e)
        {
            // Unlike adding, editing an attribute accepts any selected node, leaf or group.
            Element sel = Q("#category_tree option:checked");
            if (sel == null)
            {
                Alert("请先选中一个类目!");
                return;
            }

            AttributesParams attrParams = new AttributesParams();
            attrParams.CatId = sel.GetData<int>("rec_id", 0);
            // A non-zero AttrId puts the editor in update mode and makes it load that attribute;
            // Cid stays empty because only inserts use it.
            attrParams.AttrId = e.GetData<int>("rec_id", 0);

            if (this.DoModal<CategoryAttributeEdit, AttributesParams>(null, attrParams) == IDOK)
            {
                //重新刷新列表
                Q("#category_attributes_list").DbRefresh();
            }
        }

        /// <summary>
        /// 选择商品洗标
        /// </summary>
        [Click("#btn_washing_label")]
        private void OnSelectGoodsWashingMark()
        {
            Element sel = Q("#category_tree option:checked");
            if (sel != null)
            {
                //取到叶子节点
                int is_leaf = sel.GetData<int>("is_leaf");
                if (is_leaf != LEAF)
                {
                    Alert("请选择叶子类目!");
                    return;
                }
                int rec_id = sel.GetData<int>("rec_id");
                // The current label seeds the picker, and param.washingLabel is read back after
                // the dialog returns IDOK.
                GoodsWashingMarkParams param = new GoodsWashingMarkParams { washingLabel = Q("[field=washing_label]").GetValue().ToString().Trim() };
                if (this.DoModal<GoodsWashingLabelWindow, GoodsWashingMarkParams>(null, param) == IDOK)
                {
                    Q("[field=washing_label]").SetValue(param.washingLabel, true);
                    // The field, the database and the tree are all updated; the rebind refreshes
                    // the washing_label data that OnLoadAttributes reads.
                    DB.Exec("goods.Category.updateCategoryWashingLabel", rec_id, param.washingLabel);
                    RefreshCategoryTree();
                }

            }
        }
    }

    /// <summary>
    /// 类目属性参数
    /// </summary>
    class AttributesParams
    {
        /// <summary>
        /// 类目ID
        /// </summary>
        public int CatId;
        /// <summary>
        /// 属性ID
        /// </summary>
        public int AttrId;
        /// <summary>
        /// 类目编号
        /// </summary>
        public string Cid = string.Empty;
    }

    /// <summary>
    /// 类目属性编辑
    /// </summary>
    [Window(View = "goods/goods_category/goods_category_attribute_edit.html",
        Title = "添加类目属性", Style = Style.WS_DLGFRAME,
        Width = 550, Height = 500)]
    class CategoryAttributeEdit : BaseWindow<AttributesParams>
    {
        private const int NORMAL = 0;
        private const int DISABLED = 1;
        /// <summary>
        /// The limit counts bytes in Encoding.Default, not characters. On a code page with two
        /// bytes per Chinese character, 20 such characters (40 bytes) pass and 21 are refused.
        /// </summary>
        private static int PROP_NAME_LENGTH_LIMIT = 40; //属性名长度上限
        public CategoryAttributeEdit()
        {
        }

        /// <summary>
        /// 加载窗口
        /// </summary>
        protected override void OnLoad()
        {
            //编辑已有属性时加载数据
            if (args.AttrId > 0)
            {
                // Only an existing attribute is loaded; for an insert, the form starts as the view
                // defines it.
                Q("#content").Bind("goods.Category.getCategoryAttr", args.AttrId);
            }
        }
        /// <summary>
        /// 卸载窗口
        /// </summary>
        protected override void OnUnload()
        {
            base.OnUnload();
        }


        /// <summary>
        /// 保存表单
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {
            Element edit = Q("#edt_attr_name");
            string attr_name = edit.GetText().Trim();
            if (attr_name.Equals(string.Empty))
            {
                Alert("属性名称不可以为空!");
                return;
            }
            // A blank name was rejected above, so only the length is checked here.
            if (Encoding.Default.GetByteCount(attr_name) > PROP_NAME_LENGTH_LIMIT)
            {
                Alert("属性名过长");
                return;
            }
            Dictionary<string, object> fields = Q("#content").Fields(true, "prop_name", "default_prop_value", "prop_values", "is_disabled",
                "pid", "cid");
            // The mode follows args.AttrId: a positive id updates that attribute, and otherwise a
            // new attribute is inserted under args.CatId.
            if (args.AttrId > 0)
            {
                DB.Call("goods.Category.updateAttributeInfo", args.AttrId, fields);
            }
            else
            {
                // The cid from the form is replaced by the category's cid passed in by the caller.
                fields["cid"] = args.Cid;
                DB.Call("goods.Category.insertAttributeInfo", args.CatId, fields);
            }
            // Returning 1 makes the callers' IDOK check true, so they refresh the attribute list.
            this.EndDialog(1);
        }
    }

    /// <summary>
    /// 平台类目树
    /// </summary>
    [Window(View = "goods/goods_category/api_goods_category.html",
        Title = "平台类目", Style = Style.WS_DLGFRAME,
        Width = 500, Height = 420)]
    class PlatfromCategoryWindow : BaseWindow<object>
    {
        /// <summary>
        /// 加载窗口
        /// </summary>
        protected override void OnLoad()
        {
        }

        /// <summary>
        /// 卸载窗口
        /// </summary>
        protected override void OnUnload()
        {
        }

        /// <summary>
        /// 选择店铺刷新类目列表
        /// </summary>
        [SelectChanged("#shop_list")]
        private void OnShopChange()
        {
            int shop_id = Q("#shop_list").IntegerValue;
            // Each shop change rebuilds the tree for that shop.
            RefreshCategoryTree(shop_id);
        }

        /// <summary>
        /// 刷新类目设置
        /// </summary>
        [SelectChanged("#category_tree")]
        private void OnDisplayCategory(Element e, BehaviorArguments evt)
        {
            // Clears the previous save message before showing the newly selected node.
            Q("#txt_info").SetValue(string.Empty, true);
            Element el = evt.Source;
            int shop_id = Q("#shop_list").IntegerValue;
            string cid = el.GetData<string>("cid", string.Empty);
            Row row = DB.Row("goods.Category.getDetail", shop_id, cid);
            // With no row, the form keeps the values of the previously shown node.
            if (row == null) return;
            Q("#edit_factor").SetValue(row["commission_factor"], true);
            // Inherit is shown as checked only when it is set and the node's level is non-zero. At
            // level 0 the box is disabled, and while inheriting the factor inputs are disabled.
            Q("#inherit").SetValue(row["is_inherit"].ToBool() && row["level"].ToBool(), true);
            Q("#inherit").ChangeState(!row["level"].ToBool(), ElementState.STATE_DISABLED, true);
            Q("#inputs").ChangeState(row["is_inherit"].ToBool(), ElementState.STATE_DISABLED, true);
            // Stores the loaded values on the node; OnInheritChange reads a parent's inherit_cid
            // and commission_factor from node data.
            el.SetAttr("data-inherit_cid", row["inherit_cid"], true);
            el.SetAttr("data-commission_factor", row["commission_factor"], true);
        }
        /// <summary>
        /// 下载类目
        /// </summary>
        [Click("#btn_download")]
        private void OnClickDownload()
        {
            int shop_id = Q("#shop_list").IntegerValue;
            // Shop id 0 means no valid shop is selected.
            if (shop_id == 0)
            {
                Alert("选择的店铺无效,请重新选择!");
                return;
            }
            // The confirmation warns that the download resets this shop's category data.
            if (!Confirm("类目下载会使该店铺类目相关的信息初始化，确定下载吗？")) return;
            try
            {
                DB.Call("goods.Category.downloadCategory", shop_id);
            }
            catch (DbException e)
            {
                ShowException(e);
                return;
            }
            RefreshCategoryTree(shop_id);
            Alert("下载成功");
        }

        /// <summary>
        /// 按平台货品已有类目下载
        /// </summary>
        [Click("#btn_download_according_apigoods_cid")]
        private void DownloadAccordingApigoodsCid()
        {
            int shop_id = Q("#shop_list").IntegerValue;
            if (shop_id == 0)
            {
                Alert("选择的店铺无效,请重新选择!");
                return;
            }
            if (!Confirm("类目下载会使该店铺类目相关的信息初始化，确定下载吗？")) return;
            try
            {
                // Same flow as OnClickDownload, but it calls the procedure that downloads by the
                // categories already in use.
                DB.Call("goods.Category.downloadAccordingExistsCid", shop_id);
            }
            catch (DbException e)
            {
                ShowException(e);
                return;
            }
            RefreshCategoryTree(shop_id);
            Alert("下载成功");
        }

        /// <summary>
        /// 为选择的店铺刷新类目列表
        /// </summary>
        /// <param name="shopId"></param>
        private void RefreshCategoryTree(int shopId)
        {
            Q("#txt_info").SetValue(string.Empty, true);
            Element root = Q("#category_tree");
            root.Clear(true);

            // The tree holds only this shop's categories.
            root.DbBindTree("goods.Category.getTree", shopId);
            //若店铺没有绑定此类目相关的类目，则创建根节点
            if (shopId > 0)
            {
                // When the binding produced no option, a local root named 全部 is built with path
                // "0,", cid 0 and factor 0. It is marked new so that its first save inserts it
                // through insertApiCategory.
                Element select = root.Q("option");
                if (select == null)
                {
                    select = new Element("option", "全部")
                        .SetData("path", "0,", true)
                        .SetData("commission_factor", 0d, true)
                        .SetData("is_inherit", 0, true)
                        .SetData("level", 0, true)
                        .SetData("cid", 0, true)
                        .SetData("inherit_cid", string.Empty, true)
                        .SetData("is_leaf", 0, true);
                    select.SetAttr("new", 1, true);
                    root.Append(select, true);
                    // With no saved data, inherit is cleared and disabled and the factor inputs
                    // are enabled, so only a factor can be set on the new root.
                    Q("#inherit").SetValue(0, true);
                    Q("#inherit").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#edit_factor").SetValue(string.Empty, true);
                    Q("#inputs").SetState(0, ElementState.STATE_DISABLED, true);
                }
            }
        }

        /// <summary>
        /// 用上一级设置
        /// </summary>
        /// <param name="e"></param>
        [ButtonStateChanged("#inherit")]
        private void OnInheritChange(Element e)
        {
            if (e.BoolValue)//选中状态时
            {
                // Declining unticks the box and saves nothing.
                if (!Confirm("确定要使用上一级设置吗？"))
                {
                    e.SetValue(false, true);
                    return;
                }
                Q("#txt_info").SetValue(string.Empty, true);
                Element current = Q("#category_tree option:current");
                if (current == null)
                {
                    Alert("请选择所需要设置的类目");
                    return;
                }
                Element parent = current.Parent;
                // The node takes the parent's inherit_cid as its new inherit source and the
                // parent's commission_factor (default "0") as its factor, and Save is called with
                // inherit true.
                string parentCid = parent.GetData<string>("inherit_cid", string.Empty);
                //调用存储过程修改类目的状态
                Save(current, current.GetData<string>("cid", string.Empty),
                    parent.GetData<string>("commission_factor", "0"), current.GetData<string>("path", string.Empty),
                    current.GetData<string>("inherit_cid", string.Empty), parentCid, true);

            }
            else Q("#inputs").ChangeState(false, ElementState.STATE_DISABLED, true);
        }

        /// <summary>
        /// 保存
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {
            Element el = Q("#category_tree option:current");
            if (el == null)
            {
                Alert("请选择类目");
                return;
            }
            string factorStr = Q("#edit_factor").StringValue.Trim();
            // The factor must be non-empty, parse as a decimal and be at most 1. For example
            // "0.05" passes, "1.2" is refused, and "abc" fails to parse.
            if (string.Empty == factorStr)
            {
                Alert("请填写佣金系数");
                return;
            }
            decimal factor;
            try
            {
                factor = decimal.Parse(factorStr);
            }
            catch (Exception)
            {
                Alert("佣金系数格式不正确");
                return;
            }
            if (factor > 1)
            {
                Alert("佣金系数不能大于1");
                return;
            }
            // Saving its own factor makes the node its own inherit source: the new inherit cid is
            // its own cid, with inherit false. The trimmed text, not the parsed decimal, is what
            // gets saved.
            string cid = el.GetData<string>("cid", string.Empty);
            Save(el, cid, factorStr, el.GetData<string>("path", string.Empty),
                el.GetData<string>("inherit_cid", string.Empty), cid);
        }

        /// <summary>
        /// Both save paths use this. A node marked new is inserted with only the shop and factor;
        /// otherwise the update gets the cid, factor, inherit flag, shop, path and the old and new
        /// inherit cids. The form and the node's data are then set to the saved values, so later
        /// selections and child inherits see them without a reload.
        /// </summary>
        private void Save(Element el, string cid, string commissionFactor, string path, string oldInheritCid, string newInheritCid, bool inherit = false)
        {
            int shop_id = Q("#shop_list").IntegerValue;
            if (el.Attr("new") != null)
            {
                DB.Call("goods.Category.insertApiCategory", shop_id, commissionFactor);
                // Dropping the mark makes later saves of this node take the update path.
                el.RemoveAttr("new", true);
            }
            else
            {
                DB.Call("goods.Category.update", cid, commissionFactor, inherit, shop_id, path, oldInheritCid, newInheritCid);
            }
            Q("#inherit").SetValue(inherit, true);
            Q("#edit_factor").SetValue(commissionFactor, true);
            Q("#inputs").ChangeState(inherit, ElementState.STATE_DISABLED, true);
            Q("#txt_info").SetValue("保存成功", true);
            el.SetAttr("data-inherit_cid", newInheritCid, true);
            el.SetAttr("data-commission_factor", commissionFactor, true);
            el.SetAttr("data-is_inherit", inherit ? 1 : 0, true);
        }
    }
}
