using System;
using System.IO;
using PRIDALIN.JalviRel;

namespace PRIDALIN.JalviRel.Example
{
    /// <summary>
    /// Does a caller's part: converts the INI file given on the command line (for a TK517 board,
    /// or the card named after it) into XML settings beside it, exports those settings to a
    /// workbook and prints each status event. Run it from a folder beside data/, since the library
    /// reads ../data/.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string ini_file = Path.GetFullPath(args[0]);
            e_cards card = args.Length > 1 ? (e_cards)Enum.Parse(typeof(e_cards), args[1]) : e_cards.TK517;
            string xml_file = Path.ChangeExtension(ini_file, ".xml");

            LangItems texts = new LangItems("en");
            Log log = new Log("example.log");

            ConfigManagerTools tools = new ConfigManagerTools(texts, log);
            tools.StatusChanged += (sender, e) => Console.WriteLine("convert: " + e);
            tools.ConvertIniToXML("convert", new CommParameters(card, e_protocols.none, ini_file, xml_file), Path.GetFileName(ini_file));
            Console.WriteLine("XML settings: " + xml_file);

            XMLToExcelExportImport export = new XMLToExcelExportImport(e_xml_to_excel_modes.export, xml_file, "export", texts, log);
            export.StatusChanged += (sender, e) => Console.WriteLine("export: " + e);
            export.ExportToExcel(e_export_modes.export_all, "-1");
            Console.WriteLine("Workbook: " + Path.GetTempPath() + "winconfig_export*.xls (the newest)");
        }
    }
}
