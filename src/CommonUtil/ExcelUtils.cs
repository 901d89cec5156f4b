/*
 * Exports records pulled one at a time from a provider callback into a new spreadsheet through
 * late-bound COM automation, then offers to open the saved file. Export asks for a target path,
 * gets a hidden application object from GetExcelObject and writes a header row from titleDict. It
 * then reads records until the provider returns null. Consecutive records with the same
 * groupByField value form a group: merge fields are written only on the group's first row, and
 * when the group ends their cells are merged vertically using ColName letters and any merge-field
 * picture is stretched over the group.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Text;
using LorreZo.Service;

namespace CommonUtil
{
    public static class ExcelUtils
    {
        /// <summary>
        /// dataProvider must return the next record or null at the end, and records of one group
        /// must arrive together because each key is compared only with the previous record's key.
        /// titleDict needs an entry for every merge and other field, and the imgField value is read
        /// as a file path.
        /// </summary>
        public static void Export(Window win, 
            Func<IDictionary<string, object>> dataProvider,
            string groupByField, 
            string[] mergeFields,
            string[] otherFields, 
            string imgField,
            Dictionary<string, string> titleDict,
            Dictionary<string, string> transforms)
        {
            // A null or empty path ends the export before any data is read or any application is
            // started.
            var saveTo = Utils.GetSaveFile(win.Hwnd(true), "Excel(*.xsl)|*.xlsx;|");
            if (string.IsNullOrEmpty(saveTo))
            {
                return;
            }
            // The first record is read before automation starts, so an empty source raises
            // AlertException without launching anything.
            var first = dataProvider();
            if (first == null)
            {
                throw new AlertException("导出数据为空");
            }
            // GetExcelObject throws if no application can be created; it sits outside the try, so
            // in that case there is nothing to quit.
            dynamic excelOject = GetExcelObject();
            try
            {
                dynamic Workbook = excelOject.Workbooks;
                Workbook.Add();
                dynamic workSheet = Workbook.Add();
                dynamic active = excelOject.Worksheets.Add();
                // Cells comes from the application, so writes go to the active sheet; Shapes
                // belongs to the sheet just added, which also receives the pictures and range
                // lookups.
                dynamic Cells = excelOject.Cells;
                dynamic Shapes = active.Shapes;

                const int titleColor = 16751001;
                int COL_IDX = 1; //col
                // Header columns are the merge fields, then the other fields, in array order, and
                // data rows use the same order. For example, with 2 merge and 3 other fields,
                // merge fields fill columns 1–2 and the others fill 3–5.
                foreach (var field in mergeFields)
                {
                    Cells[1, COL_IDX] = titleDict[field];
                    Cells[1, COL_IDX].Interior.Color = titleColor;
                    COL_IDX += 1;
                }
                foreach (var field in otherFields)
                {
                    Cells[1, COL_IDX] = titleDict[field];
                    Cells[1, COL_IDX].Interior.Color = titleColor;
                    COL_IDX += 1;
                }
                workSheet.SaveAs(saveTo);
                // lastOrderNo holds the current group's key. pidx counts the group's rows, pstart
                // is the column of its merge-field picture, and last is that picture shape, or
                // null when there is none.
                string lastOrderNo = string.Empty;
                int ROW_IDX = 2; //row
                int pidx = 0;
                int pstart = 0;
                dynamic last = null;
                do
                {
                    //merge fields
                    COL_IDX = 1;
                    string key = (string) first[groupByField];
                    // A new key starts a group, so merge fields are written and pidx is reset.
                    // Otherwise their columns are skipped so the other fields stay aligned.
                    if (key != lastOrderNo)
                    {
                        foreach (var field in mergeFields)
                        {
                            var v = first[field];
                            if (field == imgField)
                            {
                                string path = (string) v;
                                if (!string.IsNullOrEmpty(path))
                                {
                                    dynamic cell = Cells[ROW_IDX, COL_IDX];
                                    try
                                    {
                                        // AddPicture arguments after the path are LinkToFile,
                                        // SaveWithDocument, left, top, width and height. The
                                        // picture starts inside this one cell with a 2-point
                                        // margin and is resized when the group ends. A load
                                        // failure clears last, so that resize is skipped.
                                        var cellImg = Shapes.AddPicture(path, 0, 1,
                                            cell.Left + 2, cell.Top + 2, (double) cell.ColumnWidth - 4, (double) cell.RowHeight - 4);
                                        cellImg.LockAspectRatio = false;
                                        last = cellImg;
                                        pstart = COL_IDX;
                                    }
                                    catch (Exception e)
                                    {
                                        last = null;
                                    }
                                }
                                else
                                {
                                    last = null;
                                }
                            }
                            else
                            {
                                if (transforms.ContainsKey(field))
                                {
                                    v = Session.Transform(transforms[field], v);
                                }
                                Cells[ROW_IDX, COL_IDX] = v;
                            }
                            COL_IDX++;
                        }
                        lastOrderNo = key;
                        pidx = 0;
                    }
                    else
                    {
                        COL_IDX += mergeFields.Length;
                    }
                    // After the loop pass, pidx equals the rows written so far for this group;
                    // three records sharing a key give 3.
                    pidx++;
                    //other data fields
                    foreach (var field in otherFields)
                    {
                        var v = first[field];
                        if (field == imgField)
                        {
                            string path = (string) v;
                            if (!string.IsNullOrEmpty(path))
                            {
                                dynamic cell = Cells[ROW_IDX, COL_IDX];
                                // "{0}:{0}" addresses the whole row, for example "5:5". The row is
                                // set to 80 points tall and the column to 18 wide before the
                                // picture is inset 2 points.
                                string coordinate = string.Format("{0}:{0}", ROW_IDX);
                                dynamic row = active.__getRange(coordinate);
                                row.RowHeight = 80;
                                cell.ColumnWidth = 18;
                                try
                                {
                                    dynamic cellImg = Shapes.AddPicture(v, 0, 1,
                                        cell.Left + 2, cell.Top + 2, cell.Width - 4, cell.Height - 4);
                                    cellImg.LockAspectRatio = false;
                                    // Placement 1 makes the picture move and size with its cells.
                                    cellImg.Placement = 1;
                                }
                                catch (Exception e)
                                {

                                }
                            }
                        }
                        else
                        {
                            if (transforms.ContainsKey(field))
                            {
                                v = Session.Transform(transforms[field], v);
                            }
                            Cells[ROW_IDX, COL_IDX] = v;
                        }
                        COL_IDX++;
                    }
                    ROW_IDX ++;

                    //update fields
                    first = dataProvider();
                    // The group ends when there is no next record or its key differs. Its rows run
                    // from ROW_IDX - pidx to ROW_IDX - 1; for rows 2–4, ROW_IDX is 5 and pidx is
                    // 3.
                    if (first == null || ((string)first[groupByField])!= key)
                    {
                        //fit image to the merged rows
                        if (pidx > 0 && last != null)
                        {
                            Cells[ROW_IDX - 1, pstart].ColumnWidth = 18;
                            string rows = string.Format("{0}:{1}", ROW_IDX - pidx, ROW_IDX - 1);
                            dynamic range = active.__getRange(rows);
                            double height = (double) range.Height;
                            // A group shorter than 80 points in total is stretched to 80, split
                            // evenly: 3 rows get about 26.67 each. The picture then becomes a
                            // square of side height - 4, placed 2 points below the range top.
                            if (height < 80)
                            {
                                height = 80;
                                double rowHeight = height / pidx;
                                range.RowHeight = rowHeight;
                            }
                            double top = (double) range.Top;
                            last.Top = top + 2;
                            last.Height = height - 4;
                            last.Width = height - 4;
                            last.Placement = 1;
                        }
                        //merge cells
                        if (pidx > 1)
                        {
                            COL_IDX = 1;
                            foreach (var field in mergeFields)
                            {
                                var xy = ColName(COL_IDX);
                                // For example, column 2 over rows 2–4 gives "B2:B4".
                                string range = string.Format("{0}{1}:{0}{2}", xy, ROW_IDX - (pidx), ROW_IDX - 1);
                                active.__getRange(range).Merge();
                                COL_IDX++;
                            }
                        }
                    }
                } while (first != null);
                
                // Saves to the path given by SaveAs. Setting Saved marks the workbook as
                // unchanged, so Quit does not try to save it again.
                workSheet.Save();
                workSheet.Saved = 1;
            }
            finally
            {
                // The application is quit and released even when writing throws.
                excelOject.Quit();
                ((IDisposable) excelOject).Dispose();
            }
            if (!win.Confirm("导出成功,立即打开?", "示例ERP旗舰版"))
            {
                return;
            }
            Utils.ShellExec(saveTo);
        }

        /// <summary>
        /// Tries the ProgIDs in order and keeps the first object created, throwing AlertException
        /// if none works. The object is hidden, alerts are off, and new workbooks get one sheet.
        /// </summary>
        private static dynamic GetExcelObject()
        {
            var excelObject = DynamicScriptObject.CreateObject("new:Excel.Application");
            if (excelObject == null)
            {
                //wps
                excelObject = DynamicScriptObject.CreateObject("new:et.Application");
                if (excelObject == null)
                {
                    //离线版
                    excelObject = DynamicScriptObject.CreateObject("new:ket.Application");
                }
            }
            if (excelObject == null)
            {
                throw new AlertException("请安装Excel或WPS软件");
            }

            excelObject.DisplayAlerts = false;
            excelObject.Visible = 0;
            excelObject.SheetsInNewWorkbook = 1;
            return excelObject;
        }

        /// <summary>
        /// Turns a 1-based column number into letters: 1 gives A and 26 gives Z. For 27, (26/26 -
        /// 1) = 0 and 26 % 26 = 0, giving "AA"; 52 gives "AZ". Two-letter results cover columns 27
        /// through 702.
        /// </summary>
        static string ColName(int col)
        {
            if (col > 26)
            {
                var builder = new StringBuilder();
                builder.Append((char) ('A' + ((col - 1)/26 - 1)));
                builder.Append((char)('A'+ (col - 1) % 26));
                return builder.ToString();
            }
            return ((char) ('A' + col - 1)).ToString();
        }
    }
}
