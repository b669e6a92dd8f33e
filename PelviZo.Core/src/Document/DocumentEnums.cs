using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelviZo.Core.Document;

/// <summary>Table cell text alignment.</summary>
public enum CellAlignment
{
    /// <summary>
    /// Left is value 0, so it is what an unassigned CellAlignment holds.
    /// </summary>
    Left,
    Center,
    Right
}

/// <summary>Chart legend placement.</summary>
public enum ChartLegendPosition
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight
}

/// <summary>Chart series line style.</summary>
public enum ChartLineStyle
{
    Solid,
    Dashed,
    Dotted
}

/// <summary>Chart series marker shape.</summary>
public enum ChartMarkerType
{
    Circle,
    Square,
    Diamond,
    Triangle,
    Cross,
    Plus
}

/// <summary>
/// Chart series type — determines how data is rendered.
/// </summary>
public enum ChartSeriesType
{
    Line,         // Solid/dashed line connecting points
    Scatter,      // Dot plot (markers only)
    LineScatter,  // Line + markers combined
    Bar,          // Vertical bar chart
    Area,         // Filled area under line
}

/// <summary>Header/footer image placement.</summary>
public enum HeaderFooterImagePosition
{
    Left,
    Center,
    Right
}

/// <summary>Number display format.</summary>
public enum NumberFormatMode
{
    /// <summary>
    /// Auto is value 0 and therefore the default for an unset format.
    /// </summary>
    Auto,
    Fixed,
    Scientific
}

/// <summary>Page orientation.</summary>
public enum PageOrientation
{
    Portrait,
    Landscape
}

/// <summary>Paper size.</summary>
public enum PaperSize
{
    A4,
    A3,
    Letter,
    Legal,
    Custom
}

/// <summary>How a Python region generates its code.</summary>
public enum PythonExecutionMode
{
    PythonCode,
    AiDirect
}

/// <summary>Document region kind.</summary>
public enum RegionType
{
    /// <summary>
    /// Members are numbered from 0 in declared order, so inserting a kind anywhere but the end
    /// renumbers every later one.
    /// </summary>
    Math,
    Text,
    Image,
    Table,
    Graph,
    PythonCode,
    Chart
}
