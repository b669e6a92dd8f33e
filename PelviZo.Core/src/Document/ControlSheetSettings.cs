namespace PelviZo.Core.Document
{
    /// <summary>
    /// Defines metadata for a controlled (tabulated) variable in the Control Sheet.
    /// </summary>
    public class ControlledVariable
    {
        /// <summary>
        /// The variable name being controlled.
        /// </summary>
        public string VariableName { get; set; } = "";

        /// <summary>
        /// Unit string for display (e.g., "MPa", "°C").
        /// </summary>
        public string Unit { get; set; }

        /// <summary>
        /// Default value as a string.
        /// </summary>
        public string DefaultValue { get; set; } = "";

        /// <summary>
        /// Creates a deep copy of this controlled variable.
        /// </summary>
        public ControlledVariable Clone()
        {
            // Unit may be null, and the copy keeps that null.
            return new ControlledVariable
            {
                VariableName = VariableName,
                Unit = Unit,
                DefaultValue = DefaultValue
            };
        }
    }

    /// <summary>
    /// Represents a single monitoring case (row) in the control sheet.
    /// </summary>
    public class CaseDefinition
    {
        /// <summary>
        /// Display name for this case (e.g., "Case 1", "Baseline Run").
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// Variable value overrides for this case.
        /// Key = variable name (from ControlledVariables), Value = string value.
        /// </summary>
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Creates a deep copy of this case definition.
        /// </summary>
        public CaseDefinition Clone()
        {
            // The dictionary is copied, so edits to the clone's values do not reach the original
            // case.
            return new CaseDefinition
            {
                Name = Name,
                Values = new Dictionary<string, string>(Values)
            };
        }
    }

    /// <summary>
    /// Configuration for a control sheet — a design-time monitoring tool that
    /// lets users tabulate different cases of a worksheet with varying variable values.
    /// Each case generates a complete worksheet page showing all regions (noteblocks,
    /// plots, etc.) rendered with that case's variable overrides.
    /// </summary>
    public class ControlSheetSettings
    {
        /// <summary>
        /// Metadata definitions for controlled (tabulated) variables.
        /// Only these variables appear in the control table and have per-case overrides.
        /// </summary>
        public List<ControlledVariable> ControlledVariables { get; set; } = new List<ControlledVariable>();

        /// <summary>
        /// Ordered case definitions. Each case generates one worksheet page
        /// with the full worksheet content rendered using that case's variable values.
        /// </summary>
        public List<CaseDefinition> Cases { get; set; } = new List<CaseDefinition>();

        /// <summary>
        /// JSON-serialized snapshot of the worksheet content at the time of creation.
        /// This is the "base worksheet" — all non-control-table regions are rendered
        /// from this snapshot for each case.
        /// </summary>
        public string BaseWorksheetJson { get; set; }

        /// <summary>
        /// Optional region ID of an existing TableRegion that serves as the
        /// control table structure. If null, GenerateControlTable() creates
        /// a new one from ControlledVariables + Cases.
        /// </summary>
        public int? ControlTableRegionId { get; set; }

        /// <summary>
        /// Adds a new case row and auto-generates default variable values
        /// from each controlled variable's DefaultValue.
        /// </summary>
        /// <param name="name">Display name for the new case.</param>
        /// <returns>The newly created case definition.</returns>
        public CaseDefinition AddCase(string name)
        {
            var newCase = new CaseDefinition { Name = name };
            foreach (var cv in ControlledVariables)
            {
                // An entry is seeded for every controlled variable, so a new case never lacks a
                // key; if two variables share a name, the later default wins.
                newCase.Values[cv.VariableName] = cv.DefaultValue;
            }
            Cases.Add(newCase);
            return newCase;
        }

        /// <summary>
        /// Removes a case at the specified index.
        /// </summary>
        /// <param name="index">Zero-based case index.</param>
        public void RemoveCase(int index)
        {
            // An out-of-range index is ignored silently rather than throwing.
            if (index >= 0 && index < Cases.Count)
            {
                Cases.RemoveAt(index);
            }
        }

        /// <summary>
        /// Gets the value override for a specific case and variable.
        /// </summary>
        public string GetCaseValue(int caseIndex, string variableName)
        {
            // Both a bad index and a missing variable yield an empty string, so callers cannot
            // tell these apart from a stored empty value.
            if (caseIndex < 0 || caseIndex >= Cases.Count) return "";
            return Cases[caseIndex].Values.TryGetValue(variableName, out string val) ? val : "";
        }

        /// <summary>
        /// Sets a variable value override for a specific case.
        /// </summary>
        public void SetCaseValue(int caseIndex, string variableName, string value)
        {
            // An out-of-range index is ignored; any variable name is accepted, even one not among
            // ControlledVariables.
            if (caseIndex < 0 || caseIndex >= Cases.Count) return;
            Cases[caseIndex].Values[variableName] = value;
        }

        /// <summary>
        /// Generates a TableSettings that represents the control table structure.
        /// Has Cases.Count + 1 rows (header + case rows) and
        /// ControlledVariables.Count + 1 columns (case name + variables).
        /// </summary>
        public TableSettings GenerateControlTable()
        {
            int varCount = ControlledVariables.Count;
            int caseCount = Cases.Count;
            // For example, 3 cases and 2 variables give a 4 by 3 table with 12 cells.
            int rows = caseCount + 1;  // +1 for header row
            int cols = varCount + 1;   // +1 for case name column

            var table = new TableSettings
            {
                RowCount = rows,
                ColumnCount = cols,
                HasHeaderRow = true,
                FontSize = 14,
                CellPadding = 3
            };

            // Column widths: first column (case name) wider
            table.ColumnWidths = new List<double> { 80 };
            for (int i = 0; i < varCount; i++) table.ColumnWidths.Add(80);

            // Row heights: standard 22mm
            table.RowHeights = new List<double>();
            for (int i = 0; i < rows; i++) table.RowHeights.Add(22);

            // Initialize cells
            table.Cells = new List<TableCell>();
            // Cells are created for the whole grid before GetCell is used, so every (row, column)
            // inside the bounds exists.
            for (int i = 0; i < rows * cols; i++)
            {
                table.Cells.Add(new TableCell());
            }

            // Header row: case name header + variable name headers (with units)
            table.GetCell(0, 0).Text = "";
            table.GetCell(0, 0).HorizontalAlignment = CellAlignment.Center;
            for (int v = 0; v < varCount; v++)
            {
                var cv = ControlledVariables[v];
                var headerCell = table.GetCell(0, v + 1);
                // When a unit is present the header reads "name (unit)", so header text cannot be
                // mapped straight back to VariableName.
                headerCell.Text = string.IsNullOrEmpty(cv.Unit) ?
                    cv.VariableName :
                    $"{cv.VariableName} ({cv.Unit})";
                headerCell.HorizontalAlignment = CellAlignment.Center;
            }

            // Data rows: case name + variable values
            for (int c = 0; c < caseCount; c++)
            {
                // Case name cell
                var nameCell = table.GetCell(c + 1, 0);
                nameCell.Text = Cases[c].Name;
                nameCell.HorizontalAlignment = CellAlignment.Left;

                // Variable value cells
                for (int v = 0; v < varCount; v++)
                {
                    var valCell = table.GetCell(c + 1, v + 1);
                    valCell.Text = GetCaseValue(c, ControlledVariables[v].VariableName);
                    valCell.HorizontalAlignment = CellAlignment.Center;
                }
            }

            return table;
        }

        /// <summary>
        /// Syncs data from an existing TableSettings back into the Cases and ControlledVariables.
        /// Call after a linked TableRegion's CellText changes (e.g., via DocumentView edit).
        /// Assumes the table has HasHeaderRow = true with var names in header, cases as data rows.
        /// </summary>
        public void SyncFromTable(TableSettings table)
        {
            // Only existing cases and variables are synced; extra table rows or columns are
            // ignored, and a smaller table leaves entries untouched wherever GetCell returns null.
            int caseCount = Cases.Count;
            int varCount = ControlledVariables.Count;

            // Sync case names from first column (skip header row)
            for (int c = 0; c < caseCount; c++)
            {
                var cell = table.GetCell(c + 1, 0);
                // An empty name cell keeps the old case name, so a name cannot be cleared from the
                // table.
                if (cell != null && !string.IsNullOrEmpty(cell.Text))
                {
                    Cases[c].Name = cell.Text;
                }
            }

            // Sync variable values from remaining cells
            for (int c = 0; c < caseCount; c++)
            {
                for (int v = 0; v < varCount; v++)
                {
                    string varName = ControlledVariables[v].VariableName;
                    var cell = table.GetCell(c + 1, v + 1);
                    if (cell != null)
                    {
                        // Unlike names, an empty value cell does overwrite the stored value, and a
                        // null is stored as "".
                        Cases[c].Values[varName] = cell.Text ?? "";
                    }
                }
            }
        }

        /// <summary>
        /// Deserializes the base worksheet from JSON.
        /// </summary>
        public Worksheet CloneBaseWorksheet()
        {
            // Returns null when no snapshot has been stored; each call deserializes again and
            // returns an independent worksheet.
            if (string.IsNullOrEmpty(BaseWorksheetJson)) return null;
            return Serialization.DocumentService.Deserialize(BaseWorksheetJson);
        }

        /// <summary>
        /// Creates a deep copy of these settings.
        /// </summary>
        public ControlSheetSettings Clone()
        {
            // The JSON snapshot is a string, so it is shared without copying.
            return new ControlSheetSettings
            {
                BaseWorksheetJson = BaseWorksheetJson,
                ControlledVariables = ControlledVariables.Select(v => v.Clone()).ToList(),
                Cases = Cases.Select(c => c.Clone()).ToList(),
                ControlTableRegionId = ControlTableRegionId
            };
        }
    }
}
