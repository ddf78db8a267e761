/*
 * Direction of an XML and workbook run; export is 0, the default, and import is 1.
 */
namespace PRIDALIN.JalviRel
{
    public enum e_xml_to_excel_modes
    {
        export,
        import
    }
}
