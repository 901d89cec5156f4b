// Stand-in host's printers (src/Htmlayout/Printer.cs): the printer list comes from the data
// file's "printers"; a print document is laid out as the DOM it loaded, its pages counted by the
// sizes the code itself wrote (page height and margins in tenths of a millimetre, element heights
// and tops in mm); each page printed is one line "PRINT printer job page N: text". Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using Htmlayout;
using Element = Htmlayout.Element;

namespace Host
{
    class HostPrinter
    {
        public string Name, Job;
        public int PageHeight, Jobs;
    }

    class HostPrintDocument
    {
        public HostPrinter Printer;
        public int MarginTop, MarginBottom, Pages;
        public IDocument Doc;
    }

    static partial class Impl
    {
        static readonly FieldInfo printerHandle = typeof(Printer).GetField("printer", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly FieldInfo docHandle = typeof(PrintDocument).GetField("doc", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly Dictionary<IntPtr, HostPrinter> printers = new Dictionary<IntPtr, HostPrinter>();
        static readonly Dictionary<IntPtr, HostPrintDocument> documents = new Dictionary<IntPtr, HostPrintDocument>();
        static int nextPrintHandle = 1;

        public static List<string> PrinterNames()
        {
            object list;
            return Data.File.TryGetValue("printers", out list) && list is IEnumerable ? ((IEnumerable)list).Cast<object>().Select(Data.Text).ToList() : new List<string>();
        }
        static IntPtr NewHandle() { return (IntPtr)nextPrintHandle++; }
        static HostPrinter P(Printer self)
        {
            HostPrinter p;
            lock (printers) if (printers.TryGetValue((IntPtr)printerHandle.GetValue(self), out p)) return p;
            throw new HostError("printer not open");
        }
        static HostPrintDocument D(PrintDocument self)
        {
            HostPrintDocument d;
            lock (documents) if (documents.TryGetValue((IntPtr)docHandle.GetValue(self), out d)) return d;
            throw new HostError("print document not open");
        }

        // ---- Printer ----
        // A printer that the data file does not list can't be opened, as a missing device can't.
        static void Printer_ctor(Printer self, string name, short width, short height, bool landscape)
        {
            if (!PrinterNames().Contains(name)) throw new PrintException();
            var h = NewHandle();
            lock (printers) printers[h] = new HostPrinter { Name = name, PageHeight = landscape ? width : height };
            printerHandle.SetValue(self, h);
        }
        static string Printer_InternalGetPrinterList() { return Json.Write(PrinterNames()); }
        static string Printer_Name(Printer self) { return P(self).Name; }
        static int Printer_StartJob(Printer self, string jobName)
        {
            var p = P(self);
            p.Job = jobName;
            return ++p.Jobs;
        }
        static void Printer_EndJob(Printer self) { P(self).Job = null; }
        static void Printer_Destroy(Printer self) { lock (printers) printers.Remove((IntPtr)printerHandle.GetValue(self)); }

        // ---- PrintDocument ----
        // The setting arrives as the address of DocumentSetting: six ints, then the clip flag.
        static IntPtr PrintDocument_Create(Printer printer, IntPtr setting)
        {
            var h = NewHandle();
            var d = new HostPrintDocument { Printer = P(printer), MarginTop = Marshal.ReadInt32(setting, 4), MarginBottom = Marshal.ReadInt32(setting, 12) };
            lock (documents) documents[h] = d;
            return h;
        }
        static void PrintDocument_Destroy(PrintDocument self) { lock (documents) documents.Remove((IntPtr)docHandle.GetValue(self)); }
        static void PrintDocument_Load(PrintDocument self, string url)
        {
            var path = Program.Path("views/" + url.TrimStart('/'));
            if (!System.IO.File.Exists(path)) throw new HostError("no print document " + url);
            D(self).Doc = Dom.Load(path);
        }
        static Element PrintDocument_DOM(PrintDocument self) { return new Element(Dom.H(D(self).Doc.DocumentElement)); }
        static void PrintDocument_Measure(PrintDocument self) { var d = D(self); d.Pages = Layout(d).Count; }
        static int PrintDocument_PageCount(PrintDocument self) { return D(self).Pages; }
        // A foreground document is printed over the page: its text follows the page's own.
        static void PrintDocument_PrintPage(PrintDocument self, int pageNo, PrintDocument foreground)
        {
            var d = D(self);
            var pages = Layout(d);
            var text = pageNo >= 0 && pageNo < pages.Count ? pages[pageNo] : "";
            if (foreground != null) text = (text + " " + Layout(D(foreground))[0]).Trim();
            Console.WriteLine("PRINT " + d.Printer.Name + " " + (d.Printer.Job ?? "-") + " page " + (pageNo + 1) + ": " + text);
        }

        // ---- layout ----
        // The body's blocks stack down the page; a table row, an element of a given height or an
        // element holding text is one piece, moved whole to the next page when it would cross the
        // page's end. Elements placed with [float] keep their own top. Heights that the code did
        // not write count as 0.
        static List<string> Layout(HostPrintDocument d)
        {
            var body = d.Doc.Body;
            int page = d.Printer.PageHeight - d.MarginTop - d.MarginBottom;
            var texts = new SortedDictionary<int, List<string>> { { 0, new List<string>() } };
            int y = 0;
            Action<IElement> walk = null;
            walk = e => {
                if (!Dom.Visible(e)) return;
                if (e.HasAttribute("float")) { Put(texts, page, Tenths(Dom.Style(e, "top")) ?? 0, e); return; }
                if (e.LocalName == "tr" || Tenths(Dom.Style(e, "height")) != null || e.Children.Length == 0 || OwnText(e)) {
                    int h = Height(e);
                    if (page > 0 && y % page != 0 && y / page != (y + h - 1) / page) y = (y / page + 1) * page;
                    Put(texts, page, y, e);
                    y += h;
                    return;
                }
                foreach (var c in e.Children) walk(c);
            };
            foreach (var c in body.Children) walk(c);
            int count = page > 0 && y > 0 ? (y + page - 1) / page : 1;
            count = Math.Max(count, texts.Keys.Max() + 1);
            return Enumerable.Range(0, count).Select(i => texts.ContainsKey(i) ? string.Join(" ", texts[i].Where(t => t != "")) : "").ToList();
        }
        static void Put(SortedDictionary<int, List<string>> texts, int page, int y, IElement e)
        {
            int n = page > 0 ? y / page : 0;
            if (!texts.ContainsKey(n)) texts[n] = new List<string>();
            texts[n].Add(Text(e));
        }
        static int Height(IElement e)
        {
            var own = Tenths(Dom.Style(e, "height"));
            if (own != null) return own.Value;
            var kids = e.Children.Where(Dom.Visible).Select(Height).ToList();
            if (kids.Count == 0) return 0;
            return e.LocalName == "tr" ? kids.Max() : kids.Sum();
        }
        static readonly Regex mm = new Regex(@"^\s*(-?[0-9.]+)\s*mm\s*$");
        static int? Tenths(string css)
        {
            var m = css == null ? null : mm.Match(css);
            decimal v;
            if (m == null || !m.Success || !decimal.TryParse(m.Groups[1].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out v)) return null;
            return (int)Math.Round(v * 10);
        }
        static bool OwnText(IElement e) { return e.ChildNodes.OfType<IText>().Any(t => t.Data.Trim() != ""); }
        // The visible text of an element, its pieces joined by one space.
        static string Text(IElement e)
        {
            var parts = new List<string>();
            foreach (var n in e.ChildNodes) {
                var t = n as IText;
                var c = n as IElement;
                if (t != null) parts.Add(Regex.Replace(t.Data, @"\s+", " ").Trim());
                else if (c != null && Dom.Visible(c)) parts.Add(Text(c));
            }
            return string.Join(" ", parts.Where(p => p != ""));
        }
    }
}
