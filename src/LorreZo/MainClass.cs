/*
 * Lifecycle entry points: Init sets up the local database and fastJSON, Logined the main database
 * and value transforms, MainWindowShown loads extension assemblies from the database and moves
 * menu items, and Shutdown releases session and print resources. MainWindowShown reads through DB,
 * so it needs Logined to have run first.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Control;
using System.Reflection;
using CommonUtil;
using LorreZo.Service;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;

namespace LorreZo
{
    internal static class MainClass
    {
        public static void Init(IntPtr ldb)
        {
            // Global setting, so every fastJSON write in the process, including JSON.Stringify,
            // keeps non-ASCII characters unescaped.
            fastJSON.JSON.Parameters.UseEscapedUnicode = false;
            Session.GetAppDir();
            LDB.Init(ldb);
        }

        public static void Logined(IntPtr rdb)
        {
            DB.Init(rdb);
            FieldTransform.RegisterTransforms();
            ModelUtils.ZeroAmount = ModelUtils.ToAmount("0");
            ModelUtils.ZeroNum = ModelUtils.ToGoodsNum("0");
        }

        public static void MainWindowShown(IntPtr mainWinElement)
        {
            // With sys_ext_open off, neither extensions nor the menu moving below happen.
            if (!Session.GetInitParam("sys_ext_open", false))
            {
                return;
            }
            var assemblyTbl = DB.Rows("system.ScriptExtension.getCSharpScript");
            foreach (var row in assemblyTbl)
            {
                // Each row carries a Base64-encoded assembly image; decoding and loading sit
                // outside the try, so their errors surface unchanged.
                var noto = (string)row["content"];
                var ba = Convert.FromBase64String(noto);
                var assembly = Assembly.Load(ba);
                try
                {
                    var initTypeInfo = assembly.GetType("LorreZo.Control.ExtensionInit");
                    if (initTypeInfo != null)
                    {
                        // Runs ExtensionInit's static constructor, which the runtime runs at most
                        // once, before the assembly is registered.
                        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(initTypeInfo.TypeHandle);
                    }
                    Window.RegisterAssembly(assembly);
                }
                catch
                {
                    // Any failure aborts the remaining rows and the menu rearrangement, naming the
                    // row that failed.
                    throw new AlertException($"定制功能加载出现异常，功能可能暂时无法使用\r\n参考信息:{row["name"]}");
                }
            }

            var mainWin = Window.FromName("MainWindow");

            var faceLis = mainWin.A("#old_ul li:not(.is_temp_li)");
            foreach (var faceLi in faceLis)
            {
                var menuCfgLi = faceLi.P("li");
                var qAttr = menuCfgLi.Attr("require");
                // Looks first for a top-level div with the same require value, then for such a li
                // inside any div[require]; items with neither stay where they are.
                var bd = mainWin.Q($"body>div[require={qAttr}]>menu");
                if (bd == null || !bd.IsValid())
                {
                    bd = mainWin.Q($"body>div[require] li[require={qAttr}]>menu");
                }

                if (bd == null || !bd.IsValid())
                {
                    continue;
                }
                bd.Append(faceLi);
            }
        }

        public static void Shutdown()
        {
            Utils.ResetIESession();
            ExternalPrintServiceFactory.Cleanup();
        }
    }
}
