namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// What a workbook export or a partial XML holds; the export_* names are those of the workbook
    /// export.
    /// </summary>
    public enum e_export_modes
    {
        full,
        part_commands,
        part_datapoints,
        part_referenced_datapoints,
        export_all = full,
        export_commands = part_commands,
        export_datapoints = part_datapoints
    }
}
