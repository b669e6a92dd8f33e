/*
 * Converts a tree of math editor elements to and from one flat DTO type so it can be stored as
 * JSON. FromElement walks the element recursively. It records the runtime type name in ElementType
 * and fills only the properties that element kind uses. ToElement switches on that name to rebuild
 * the element, substituting empty placeholders or fixed defaults for anything missing. Several
 * enum settings are written only when they differ from a default. This pairs with
 * MathElementConverter dropping null properties on write, so an absent value means the default.
 */
using PelviZo.Core.Math.Elements;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelviZo.Core.Serialization;

/// <summary>
/// DTO for serializing MathElement trees to JSON.
/// Each element type maps to a flat property bag.
/// </summary>
public class MathElementDto
{
    /// <summary>
    /// Holds the CLR type name of the source element, such as "MathNumber". ToElement matches these
    /// exact names, and any name it does not list becomes an empty placeholder.
    /// </summary>
    public string ElementType { get; set; } = "";
    public string? Text { get; set; }
    public string? OperatorType { get; set; }
    public bool? IsFocused { get; set; }
    public bool? IsError { get; set; }
    public int? CursorPosition { get; set; }
    public string? QuoteType { get; set; }
    public float? SpacingRatio { get; set; }
    public List<MathElementDto>? Children { get; set; }
    public MathElementDto? Numerator { get; set; }
    public MathElementDto? Denominator { get; set; }
    /// <summary>
    /// Shared by MathParentheses and MathMatrix, each parsing it against its own bracket enum.
    /// </summary>
    public string? BracketType { get; set; }
    public MathElementDto? Content { get; set; }
    public MathElementDto? Radicand { get; set; }
    public MathElementDto? Index { get; set; }
    /// <summary>
    /// Base is reused by MathPower, MathSubscript and MathIndex. LowerBound, UpperBound and Body
    /// below are likewise shared by sums, products, integrals and limits.
    /// </summary>
    public MathElementDto? Base { get; set; }
    public MathElementDto? Exponent { get; set; }
    public MathElementDto? Subscript { get; set; }
    public MathElementDto? SubscriptValue { get; set; }
    public MathElementDto? RowIndex { get; set; }
    public MathElementDto? ColIndex { get; set; }
    public MathElementDto? LowerBound { get; set; }
    public MathElementDto? UpperBound { get; set; }
    public MathElementDto? Body { get; set; }
    public MathElementDto? Integrand { get; set; }
    public MathElementDto? Variable { get; set; }
    public MathElementDto? Approach { get; set; }
    public string? Direction { get; set; }
    public string? IntegralType { get; set; }
    public int? Rows { get; set; }
    public int? Columns { get; set; }
    /// <summary>
    /// Row-major grid: Cells[r][c] is the element at row r, column c of a matrix.
    /// </summary>
    public List<List<MathElementDto>>? Cells { get; set; }
    public bool? IsNegative { get; set; }
    /// <summary>
    /// Parallel lists: PiecewiseValues[i] and PiecewiseConditions[i] together form case i.
    /// </summary>
    public List<MathElementDto>? PiecewiseValues { get; set; }
    public List<MathElementDto>? PiecewiseConditions { get; set; }
    public string? PwKind { get; set; }
    // MathFor
    public MathElementDto? ForVariable { get; set; }
    public MathElementDto? ForStart { get; set; }
    public MathElementDto? ForEnd { get; set; }
    public List<MathElementDto>? ForBodies { get; set; }

    /// <summary>
    /// Each switch case writes only the properties its element kind needs, leaves the rest null,
    /// and calls FromElement again for every child. An element whose type matches no case still
    /// gets its ElementType but no other data.
    /// </summary>
    public static MathElementDto FromElement(MathElement element)
    {
        var dto = new MathElementDto { ElementType = element.GetType().Name };
        switch (element)
        {
            case MathNumber n:
                dto.Text = n.Text;
                break;
            case MathVariable v:
                dto.Text = v.Text;
                break;
            case MathUnit u:
                dto.Text = u.Text;
                break;
            case MathOperator op:
                dto.Text = op.Text;
                dto.OperatorType = op.Type.ToString();
                break;
            case MathPlaceholder ph:
                dto.Text = ph.Text;
                // Focus is recorded as false whatever the element's current state.
                dto.IsFocused = false;
                dto.IsError = ph.IsError;
                break;
            case MathString s:
                dto.Text = s.Text;
                dto.CursorPosition = s.CursorPosition;
                // Only single quotes are written. On read, any other or missing value is treated
                // as double quotes.
                if (s.QuoteType == StringQuoteType.Single) dto.QuoteType = "Single";
                break;
            case MathInfinity inf:
                dto.IsNegative = inf.IsNegative;
                break;
            case MathRow row:
                dto.SpacingRatio = row.SpacingRatio;
                dto.Children = row.Children.Select(FromElement).ToList();
                break;
            case MathFraction frac:
                dto.Numerator = FromElement(frac.Numerator);
                dto.Denominator = FromElement(frac.Denominator);
                break;
            case MathParentheses par:
                dto.BracketType = par.BracketType.ToString();
                dto.Content = FromElement(par.Content);
                break;
            case MathSqrt sqrt:
                dto.Radicand = FromElement(sqrt.Radicand);
                if (sqrt.Index != null) dto.Index = FromElement(sqrt.Index);
                break;
            case MathPower pow:
                dto.Base = FromElement(pow.Base);
                dto.Exponent = FromElement(pow.Exponent);
                if (pow.Subscript != null) dto.Subscript = FromElement(pow.Subscript);
                break;
            case MathSubscript sub:
                dto.Base = FromElement(sub.Base);
                dto.SubscriptValue = FromElement(sub.SubscriptValue);
                break;
            case MathIndex idx:
                dto.Base = FromElement(idx.Base);
                dto.RowIndex = FromElement(idx.RowIndex);
                if (idx.ColIndex != null) dto.ColIndex = FromElement(idx.ColIndex);
                break;
            case MathSum sum:
                dto.LowerBound = FromElement(sum.LowerBound);
                dto.UpperBound = FromElement(sum.UpperBound);
                dto.Body = FromElement(sum.Body);
                break;
            case MathProduct prod:
                dto.LowerBound = FromElement(prod.LowerBound);
                dto.UpperBound = FromElement(prod.UpperBound);
                dto.Body = FromElement(prod.Body);
                break;
            case MathIntegral integ:
                dto.Integrand = FromElement(integ.Integrand);
                dto.Variable = FromElement(integ.Variable);
                if (integ.LowerBound != null) dto.LowerBound = FromElement(integ.LowerBound);
                if (integ.UpperBound != null) dto.UpperBound = FromElement(integ.UpperBound);
                // The enum is fully qualified because inside this class the simple name
                // IntegralType binds to the string property of that name. Only non-Single kinds
                // are written.
                if (integ.Type != PelviZo.Core.Math.Elements.IntegralType.Single) dto.IntegralType = integ.Type.ToString();
                break;
            case MathLimit lim:
                dto.Variable = FromElement(lim.Variable);
                dto.Approach = FromElement(lim.Approach);
                dto.Body = FromElement(lim.Body);
                // Both is left implicit, and CreateLimit restores Both when Direction is missing
                // or cannot be parsed.
                if (lim.Direction != LimitDirection.Both) dto.Direction = lim.Direction.ToString();
                break;
            case MathMatrix mat:
                dto.Rows = mat.Rows;
                dto.Columns = mat.Columns;
                // Square brackets are left implicit. CreateMatrix only changes the bracket setting
                // when a value is present.
                if (mat.BracketType != MatrixBracketType.Square) dto.BracketType = mat.BracketType.ToString();
                dto.Cells = [];
                // Every position up to Rows by Columns is read through the indexer, so a 2 by 3
                // matrix yields 2 inner lists of 3 DTOs each.
                for (int r = 0; r < mat.Rows; r++)
                {
                    var rowList = new List<MathElementDto>();
                    for (int c = 0; c < mat.Columns; c++)
                        rowList.Add(FromElement(mat[r, c]));
                    dto.Cells.Add(rowList);
                }
                break;
            case MathPiecewise piece:
                dto.PiecewiseValues = [];
                dto.PiecewiseConditions = [];
                // If is the implicit kind, and CreatePiecewise sets Kind only when a value is
                // stored.
                if (piece.Kind != PiecewiseKind.If)
                    dto.PwKind = piece.Kind.ToString();
                // The value and condition of each case are appended together, keeping index i
                // aligned in both lists.
                for (int i = 0; i < piece.CaseCount; i++)
                {
                    dto.PiecewiseValues.Add(FromElement(piece.GetValue(i)));
                    dto.PiecewiseConditions.Add(FromElement(piece.GetCondition(i)));
                }
                break;
            case MathFor forLoop:
                dto.ForVariable = FromElement(forLoop.Variable);
                dto.ForStart = FromElement(forLoop.Start);
                dto.ForEnd = FromElement(forLoop.End);
                dto.ForBodies = [];
                // Bodies are stored in index order, which CreateFor relies on to put them back in
                // place.
                for (int i = 0; i < forLoop.BodyCount; i++)
                    dto.ForBodies.Add(FromElement(forLoop.GetBody(i)));
                break;
        }
        return dto;
    }

    /// <summary>
    /// Convert DTO back to a MathElement.
    /// </summary>
    public MathElement ToElement() => ElementType switch
    {
        "MathNumber" => new MathNumber(Text ?? "0"),
        "MathVariable" => new MathVariable(Text ?? "x"),
        "MathUnit" => new MathUnit(Text ?? "m"),
        "MathOperator" => CreateOperator(),
        "MathPlaceholder" => CreatePlaceholder(),
        "MathString" => CreateMathString(),
        "MathRow" => CreateMathRow(),
        "MathFraction" => CreateFraction(),
        "MathParentheses" => CreateParentheses(),
        "MathSqrt" => CreateSqrt(),
        "MathPower" => CreatePower(),
        "MathSubscript" => CreateSubscript(),
        "MathIndex" => CreateIndex(),
        "MathSum" => CreateSum(),
        "MathProduct" => CreateProduct(),
        "MathIntegral" => CreateIntegral(),
        "MathLimit" => CreateLimit(),
        "MathInfinity" => new MathInfinity(IsNegative ?? false),
        "MathMatrix" => CreateMatrix(),
        "MathPiecewise" => CreatePiecewise(),
        "MathFor" => CreateFor(),
        _ => new MathPlaceholder()
    };

    /// <summary>
    /// Missing text falls back to "+".
    /// </summary>
    private MathOperator CreateOperator()
        => new MathOperator(Text ?? "+");

    private MathPlaceholder CreatePlaceholder()
        => new MathPlaceholder { Text = Text ?? "", IsError = IsError ?? false };

    private MathString CreateMathString()
        => new MathString
        {
            Text = Text ?? "",
            CursorPosition = CursorPosition ?? 0,
            QuoteType = QuoteType == "Single" ? StringQuoteType.Single : StringQuoteType.Double
        };

    private MathRow CreateMathRow()
    {
        // Missing spacing falls back to 0.1. Children are converted recursively and appended in
        // stored order.
        var row = new MathRow { SpacingRatio = SpacingRatio ?? 0.1f };
        if (Children != null)
            foreach (var child in Children)
                row.Add(child.ToElement());
        return row;
    }

    /// <summary>
    /// A missing child slot becomes an empty placeholder instead of failing. The constructors for
    /// subscripts, sums and limits below follow the same rule.
    /// </summary>
    private MathFraction CreateFraction() => new(
        Numerator?.ToElement() ?? new MathPlaceholder(),
        Denominator?.ToElement() ?? new MathPlaceholder());

    private MathParentheses CreateParentheses()
    {
        // TryParse fails on a null or unknown name, and the result then falls back to Round. The
        // enum is fully qualified because BracketType here also names the string property.
        if (!Enum.TryParse<BracketType>(BracketType, out var bt)) bt = PelviZo.Core.Math.Elements.BracketType.Round;
        return new MathParentheses(Content?.ToElement() ?? new MathPlaceholder(), bt);
    }

    private MathSqrt CreateSqrt()
    {
        // The index is passed as null and set afterwards only when stored, so a plain square root
        // carries no index.
        var s = new MathSqrt(Radicand?.ToElement() ?? new MathPlaceholder(), null);
        if (Index != null) s.Index = Index.ToElement();
        return s;
    }

    private MathPower CreatePower()
    {
        // The optional subscript is handled the same way: null at construction and set only when
        // stored.
        var p = new MathPower(Base?.ToElement() ?? new MathPlaceholder(), Exponent?.ToElement() ?? new MathPlaceholder(), null);
        if (Subscript != null) p.Subscript = Subscript.ToElement();
        return p;
    }

    private MathSubscript CreateSubscript() => new(
        Base?.ToElement() ?? new MathPlaceholder(),
        SubscriptValue?.ToElement() ?? new MathPlaceholder());

    private MathIndex CreateIndex()
    {
        var idx = new MathIndex(
            Base?.ToElement() ?? new MathPlaceholder(),
            RowIndex?.ToElement() ?? new MathPlaceholder(),
            null);
        // ColIndex is set only when stored, so a single-index access keeps it unset.
        if (ColIndex != null) idx.ColIndex = ColIndex.ToElement();
        return idx;
    }

    private MathSum CreateSum() => new(
        LowerBound?.ToElement() ?? new MathPlaceholder(),
        UpperBound?.ToElement() ?? new MathPlaceholder(),
        Body?.ToElement() ?? new MathPlaceholder());

    private MathProduct CreateProduct()
    {
        // Unlike CreateSum, the product starts from its parameterless constructor and overwrites
        // only the parts that were stored. Absent parts keep whatever MathProduct starts with.
        var p = new MathProduct();
        if (LowerBound != null) p.LowerBound = LowerBound.ToElement();
        if (UpperBound != null) p.UpperBound = UpperBound.ToElement();
        if (Body != null) p.Body = Body.ToElement();
        return p;
    }

    private MathIntegral CreateIntegral()
    {
        var i = new MathIntegral();
        if (Integrand != null) i.Integrand = Integrand.ToElement();
        if (Variable != null) i.Variable = Variable.ToElement();
        if (LowerBound != null) i.LowerBound = LowerBound.ToElement();
        if (UpperBound != null) i.UpperBound = UpperBound.ToElement();
        // A missing or unrecognized kind leaves the type MathIntegral starts with.
        if (Enum.TryParse<IntegralType>(IntegralType, out var kind)) i.Type = kind;
        return i;
    }

    private MathLimit CreateLimit() => new(
        Variable?.ToElement() ?? new MathPlaceholder(),
        Approach?.ToElement() ?? new MathPlaceholder(),
        Body?.ToElement() ?? new MathPlaceholder())
    { Direction = Enum.TryParse<LimitDirection>(Direction, out var d) ? d : LimitDirection.Both };

    private MathMatrix CreateMatrix()
    {
        // Missing dimensions give a 2 by 2 matrix.
        int r = Rows ?? 2, c = Columns ?? 2;
        var mat = new MathMatrix(r, c);
        if (Enum.TryParse<MatrixBracketType>(BracketType, out var bt)) mat.BracketType = bt;
        // Only cells inside both the stored grid and the Rows by Columns size are copied. With
        // Rows 3 and two stored rows, the third row keeps the cells MathMatrix created, and any
        // extra stored cells are ignored.
        if (Cells != null)
            for (int i = 0; i < System.Math.Min(r, Cells.Count); i++)
                for (int j = 0; j < System.Math.Min(c, Cells[i].Count); j++)
                    mat[i, j] = Cells[i][j].ToElement();
        return mat;
    }

    private MathPiecewise CreatePiecewise()
    {
        // The case count follows the value list with a minimum of two. A single stored value still
        // yields two cases, and a missing list yields two.
        int count = PiecewiseValues?.Count ?? 2;
        var piece = new MathPiecewise(System.Math.Max(count, 2));
        // Case contents are restored only when both lists are present. If either is null, the
        // cases built by the constructor are kept.
        if (PiecewiseValues != null && PiecewiseConditions != null)
        {
            while (piece.CaseCount < count) piece.AddCase();
            // Each child is swapped in place by ReplaceChild, located through the current value or
            // condition object of case i. If the condition list is shorter than the value list,
            // the remaining conditions stay as created.
            for (int i = 0; i < System.Math.Min(count, piece.CaseCount); i++)
            {
                if (i < PiecewiseValues.Count)
                {
                    var valElem = PiecewiseValues[i].ToElement();
                    piece.ReplaceChild(piece.GetValue(i), valElem);
                }
                if (i < PiecewiseConditions.Count)
                {
                    var condElem = PiecewiseConditions[i].ToElement();
                    piece.ReplaceChild(piece.GetCondition(i), condElem);
                }
            }
        }
        // An empty or unknown kind leaves the kind the constructor set.
        if (!string.IsNullOrEmpty(PwKind) && Enum.TryParse<PiecewiseKind>(PwKind, out var kind))
            piece.Kind = kind;
        return piece;
    }

    private MathFor CreateFor()
    {
        // At least one body is always created.
        int bodyCount = ForBodies?.Count ?? 1;
        var forLoop = new MathFor(System.Math.Max(bodyCount, 1));
        // Each header part is replaced only when it was stored; otherwise the part created by
        // MathFor stays.
        if (ForVariable != null)
        {
            var v = ForVariable.ToElement();
            forLoop.ReplaceChild(forLoop.Variable, v);
        }
        if (ForStart != null)
        {
            var s = ForStart.ToElement();
            forLoop.ReplaceChild(forLoop.Start, s);
        }
        if (ForEnd != null)
        {
            var e = ForEnd.ToElement();
            forLoop.ReplaceChild(forLoop.End, e);
        }
        if (ForBodies != null)
        {
            // First ensure enough bodies exist
            while (forLoop.BodyCount < bodyCount)
                forLoop.AddBody();
            // Bodies are swapped by index through ReplaceChild. With an empty ForBodies list the
            // loop does not run, and the single body from the constructor is left as created.
            for (int i = 0; i < System.Math.Min(bodyCount, forLoop.BodyCount); i++)
            {
                if (i < ForBodies.Count)
                {
                    var bodyElem = ForBodies[i].ToElement();
                    forLoop.ReplaceChild(forLoop.GetBody(i), bodyElem);
                }
            }
        }
        return forLoop;
    }
}

/// <summary>
/// JSON converter for MathElementDto using camelCase property names.
/// </summary>
public class MathElementConverter : JsonConverter<MathElementDto>
{
    /// <summary>
    /// Reading uses fresh options that hold only the camelCase policy, so the caller's options are
    /// ignored. System.Text.Json matches names case-sensitively unless told otherwise, so incoming
    /// properties must be camelCase.
    /// </summary>
    public override MathElementDto Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        return JsonSerializer.Deserialize<MathElementDto>(ref reader, jsonOptions)!;
    }

    public override void Write(Utf8JsonWriter writer, MathElementDto value, JsonSerializerOptions options)
    {
        // Null properties are skipped, so each element's JSON holds only the fields its kind uses.
        // On read, ToElement's fallbacks supply everything else.
        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true
        };
        JsonSerializer.Serialize(writer, value, jsonOptions);
    }
}
