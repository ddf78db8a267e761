/*
 * Loads an INI-style text file into FullFile, a map from each bracketed section header to its keys
 * and PRM_RowValue entries. It also moves that map to and from an Excel workbook and writes it
 * back out as text. The reading constructor collects the header lines, then parses each section's
 * lines into a dictionary. ExportToExcel turns each section into a sheet of key and value columns
 * and opens the saved workbook, ImportFromExcel rebuilds FullFile from a workbook's sheets, and
 * WriteToFile writes FullFile out as sections of text. Failures are written to the Log passed in
 * and end in false, null or an ApplicationException.
 */
using System;
using System.Collections.Generic;
using System.Text;

using C1.C1Excel;
using System.IO;

namespace PRIDALIN.JalviRel
{
    public class PRMfile
    {
        /// <summary>
        /// Header lines are matched exactly as they are, with no trimming, so "[A] " with a
        /// trailing space is not a header. A header repeated in the file appears twice in the
        /// result.
        /// </summary>
        private List<string> GetCategories(string iniFile)
        {
            string[] lines = System.IO.File.ReadAllLines(iniFile);
            return new List<string>(lines).FindAll(x => x.StartsWith("[") && x.EndsWith("]"));
        }

        /// <summary>
        /// Reads the whole file again on each call, once per section.
        /// </summary>
        private Dictionary<string, PRM_RowValue> GetKeysAndValues(string iniFile, string category)
        {
            try
            {
                string[] lines = System.IO.File.ReadAllLines(iniFile);
                // Only truly empty lines are dropped; a line of spaces stays and becomes a bare
                // key.
                List<string> res_lines = new List<string>(lines).FindAll(x => x != "");
                Dictionary<string, PRM_RowValue> dic_res = new Dictionary<string, PRM_RowValue>();
                // The first matching header is used, and its entries run to the next header or to
                // the end. E.g. for lines "[A]", "k=1", "[B]", "m" and category "[A]", pos_start
                // is 1 and pos_end is 2, giving only k.
                int pos_start = res_lines.FindIndex(x => x == category) + 1;
                int pos_end = res_lines.FindIndex(pos_start, x => x.StartsWith("[") && x.EndsWith("]"));
                if (pos_end == -1) pos_end = res_lines.Count;
                for (int i = pos_start; i < pos_end; i++)
                {
                    PRM_RowValue prm_val = null;
                    // Splits at the first '=': "a=b=c" gives key "a" and value "b=c". Spaces
                    // around '=' stay in the key and the value, so WriteToFile rebuilds the line
                    // as it was.
                    int pos_separator = res_lines[i].IndexOf('=');
                    if(pos_separator == -1)
                    {
                        prm_val = new PRM_RowValue("", false);
                        // A repeated key keeps its first line, the one an INI reader takes, and
                        // the section stays.
                        if (!dic_res.ContainsKey(res_lines[i]))
                            dic_res.Add(res_lines[i], prm_val);
                    } else
                    {
                        prm_val = new PRM_RowValue(res_lines[i].Substring(pos_separator + 1, res_lines[i].Length - pos_separator - 1), true);
                        if (!dic_res.ContainsKey(res_lines[i].Substring(0, pos_separator)))
                            dic_res.Add(res_lines[i].Substring(0, pos_separator), prm_val);
                    }
                }
                return dic_res;
            }
            catch (Exception ex)
            {
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                // The reading constructor skips a section that comes back null.
                return null;
            }
        }





        /// <summary>
        /// One line of a section. value is the text after the first '=', and has_equal tells "key="
        /// with an empty value apart from a line with no '=' at all.
        /// </summary>
        public class PRM_RowValue
        {
            public string value;
            public bool has_equal;
            public PRM_RowValue(string _value, bool _has_equal)
            {
                this.value = _value;
                this.has_equal = _has_equal;
            }

            /// <summary>
            /// Gives "=value" for keyed lines and the value alone for bare lines.
            /// </summary>
            public override string ToString()
            {
                if (this.has_equal)
                    return "=" + this.value;
                else
                    return this.value;
            }
        }

        private Log log = null;

        private LangItems Texts = null;

        private C1XLBook xlsBook = null;
        private XLStyle styleHead = null;
        private XLStyle styleCell = null;
        private string iniFile = "";

        /// <summary>
        /// Section header, brackets included, mapped to that section's keys; null until a file or
        /// workbook is loaded. Lines before the first header belong to no section and are not kept.
        /// </summary>
        public Dictionary<string, Dictionary<string, PRM_RowValue>> FullFile = null;

        /// <summary>
        /// Leaves FullFile null, so only ImportFromExcel gives this object content to export or
        /// write.
        /// </summary>
        public PRMfile(LangItems texts, Log _log)
        {
            //CONSTRUCTOR PARA CREAR UN NUEVO ARCHIVO
            try
            {
                Texts = texts;
                log = _log;
            }
            catch (Exception ex)
            {
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                throw new ApplicationException(Texts[103].Value, ex);
            }
        }




        public PRMfile(string path, LangItems texts, Log _log)
        {
            //CONSTRUCTOR PARA LEER UN FICHERO EXISTENTE
            try
            {
                Texts = texts;
                log = _log;
                // An empty path returns early with FullFile null, so later export and write calls
                // return false.
                if (path == "")
                {
                    return;
                }

                // The ArgumentException carries text 102 with the path as its parameter name. The
                // catch below wraps it, like any other failure, in an ApplicationException with
                // text 103.
                if (!File.Exists(path))
                    throw new ArgumentException(Texts[102].Value, path);
                iniFile = path;

                List<string> categories = this.GetCategories(iniFile);
                FullFile = new Dictionary<string, Dictionary<string, PRM_RowValue>>();
                // A header that occurs twice makes Add throw, which fails the whole constructor.
                foreach (string cat in categories)
                {
                    Dictionary<string, PRM_RowValue> cat_values = this.GetKeysAndValues(iniFile, cat);
                    if (cat_values != null)
                        this.FullFile.Add(cat, cat_values);
                }



            }
            catch (Exception ex)
            {
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                throw new ApplicationException(Texts[103].Value, ex);
            }
        }

        public bool ExportToExcel()
        {
            try
            {
                if (FullFile == null) return false;

                xlsBook = new C1XLBook();
                // Leaves the book with only the sheets added below.
                xlsBook.Sheets.Clear();

                styleCell = new XLStyle(xlsBook);
                styleCell.Font = new System.Drawing.Font("Arial", 10, System.Drawing.FontStyle.Regular);
                styleCell.BorderBottom = styleCell.BorderTop = styleCell.BorderLeft = styleCell.BorderRight = XLLineStyleEnum.Thin;

                foreach (KeyValuePair<string, Dictionary<string, PRM_RowValue>> category in FullFile)
                {
                    // The brackets are stripped for the sheet name and put back by
                    // ImportFromExcel, so a round trip keeps the header. A failure here is outside
                    // the per-row catch and ends the export with false.
                    XLSheet sheet = xlsBook.Sheets.Add(category.Key.Replace("[", "").Replace("]", ""));

                    int pos_row = 0;
                    foreach (KeyValuePair<string, PRM_RowValue> key_value in category.Value)
                    {
                        // An error in one row is swallowed without logging, and the loop goes on.
                        try
                        {
                            XLCell cell_key = sheet[pos_row, 0];
                            cell_key.Value = key_value.Key;
                            cell_key.Style = styleCell;

                            XLCell cell_value = sheet[pos_row++, 1];
                            // A bare key leaves the value cell blank, so "key=" (an empty text)
                            // stays apart from it.
                            cell_value.Value = key_value.Value.has_equal ? key_value.Value.value : null;
                            cell_value.Style = styleCell;
                        }
                        catch { };
                    }
                }

                foreach (XLSheet sheet in xlsBook.Sheets)
                {
                    XMLsettings.AutoSizeColumns(sheet, xlsBook);
                }

                string file_name = XMLsettings.GetUniqueFilename(Path.GetTempPath() + "winconfig_prm_export.xls");
                xlsBook.Save(file_name);
                // Opens the saved file with the program the system links to .xls files; a failed
                // open is only logged.
                try { System.Diagnostics.Process.Start(file_name); }
                catch (Exception ex) { log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error); }
                // True once saved, whether or not opening the file succeeded.
                return true;
            }
            catch (Exception ex)
            {
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                return false;
            }
            finally
            {
            }
        }

        public bool ImportFromExcel(string path)
        {
            try
            {
                // Unlike the reading constructor, a missing file is logged and returns false
                // rather than throwing.
                if (!File.Exists(path))
                    throw new ArgumentException(Texts[102].Value, path);
                iniFile = path;
                // FullFile is replaced before the workbook loads, so after a failure it holds the
                // sections read so far, not the earlier content.
                FullFile = new Dictionary<string, Dictionary<string, PRM_RowValue>>();

                xlsBook = new C1XLBook();
                xlsBook.Load(path, true);


                foreach (XLSheet sheet in xlsBook.Sheets)
                {
                    Dictionary<string, PRM_RowValue> table_values = new Dictionary<string, PRM_RowValue>();
                    int pos_row = 0;
                    // Reading stops at the first row whose key cell is empty, so rows after a gap
                    // are ignored. A key repeated within one sheet makes Add throw, and the import
                    // returns false.
                    while (sheet[pos_row, 0].Value != null && sheet[pos_row, 0].Value.ToString().Length > 0)
                    {
                        // A value cell, empty text included, becomes "key=value"; a blank one
                        // becomes a bare key line.
                        if (sheet[pos_row, 1].Value != null)
                            table_values.Add(sheet[pos_row, 0].Value.ToString(), new PRM_RowValue(sheet[pos_row++, 1].Value.ToString(), true));
                        else
                            table_values.Add(sheet[pos_row++, 0].Value.ToString(), new PRM_RowValue("", false));
                    }
                    // Each sheet becomes a section, its header rebuilt as "[name]".
                    FullFile.Add("[" + sheet.Name + "]", table_values);
                }

                return true;
            }
            catch (Exception ex)
            {
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                return false;
            }
            finally
            {
            }
        }

        public bool WriteToFile(string path)
        {
            StreamWriter sw = null;
            try
            {
                if (FullFile == null) return false;

                // Overwrites the file, writing UTF-8 without a byte order mark.
                sw = new StreamWriter(path, false, new System.Text.UTF8Encoding(false));
                foreach (KeyValuePair<string, Dictionary<string, PRM_RowValue>> category in FullFile)
                {
                    sw.WriteLine(category.Key);
                    foreach (KeyValuePair<string, PRM_RowValue> key_value in category.Value)
                    {
                        // E.g. key "k " and value " 1" come out as "k = 1", while a bare key such
                        // as a comment line is written alone.
                        if(key_value.Value.has_equal)
                            sw.WriteLine(key_value.Key + "=" + key_value.Value.value);
                        else
                            sw.WriteLine(key_value.Key);
                    }
                    // Each section ends with one blank line; the blank lines of the original file
                    // were dropped on reading and are not restored.
                    sw.WriteLine();
                    sw.Flush();
                }
                sw.Flush();
                return true;
            }
            catch (Exception ex)
            {
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                return false;
            }
            finally
            {
                // Closes the writer on success and on failure alike; after a failure, the file
                // keeps whatever was written so far.
                if (sw != null)
                    sw.Close();
            }
        }
    }
}
