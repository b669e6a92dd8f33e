using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PelviZo.Core.Math.Units;
using PelviZo.Core.Document;
using PelviZo.Core.Drawing;

namespace PelviZo.Core.Formula;

/// <summary>
/// Evaluates mathematical expressions.
/// </summary>
public partial class Evaluator
{
    /// <summary>
    /// The parser keeps its state in fields (_tokens, _position). Any nested evaluation, such as a
    /// user function or an interpolation, must save and restore both, otherwise the outer parse
    /// resumes at the wrong token.
    /// </summary>
    private int _position;
    private readonly Dictionary<string, double> _variables;
    private readonly Dictionary<string, MatrixValue> _matrixVariables;
    private string? _userName;
    /// <summary>
    /// This depth counts only CallUserFunction frames, not recursion inside the parser.
    /// </summary>
    private int _userFuncCallDepth;
    private const int MaxUserFuncCallDepth = 100;

    private List<Token> _tokens = new();
    /// <summary>
    /// The cache is keyed by the exact expression text and is never trimmed except by Clear. The
    /// same token list is reused across calls, so nothing may mutate it.
    /// </summary>
    private readonly Dictionary<string, List<Token>> _tokenCache = new();
    private readonly Dictionary<string, UnitExpression> _variableUnits = new(); // unités pour chaque variable
    private readonly Dictionary<string, string> _stringVariables = new(); // string variables
    private readonly Dictionary<string, (string[] ParamNames, string Body)> _userFunctions = new(); // user-defined functions
    private readonly Dictionary<string, object> _objectVariables = new(); // objets de dessin (shapes)
    private readonly Dictionary<string, Dictionary<int, object>> _objectArrays = new(); // shape arrays
    private readonly Dictionary<string, Func<object[], object>> _genericFunctions = new(); // fonctions retournant des objets

    /// <summary>When true, number literals are converted from m to mm (×1000).</summary>
    public bool DrawingMode { get; set; }

    /// <summary>Page settings for number formatting in string interpolation.</summary>
    public PageSettings? FormatSettings { get; set; }

    /// <summary>Global registry of named drawing shapes.</summary>
    public ShapeRegistry ShapeRegistry { get; } = new();

    public Evaluator(Dictionary<string, double>? variables = null)
    {
        _variables = variables ?? new();
        _matrixVariables = new();
        RegisterDrawingFunctions();
    }

    /// <summary>Sets an object variable (for drawing shapes, AST, etc).</summary>
    public void SetObjectVariable(string name, object value)
    {
        _objectVariables[name] = value;
    }

    /// <summary>Gets an object variable, or null if not found.</summary>
    public object? GetObjectVariable(string name)
    {
        return _objectVariables.TryGetValue(name, out var val) ? val : null;
    }

    /// <summary>
    /// Evaluates a mathematical expression and returns a result.
    /// </summary>
    /// <param name="expression">Mathematical expression (e.g. "2 + 3 * 4")</param>
    /// <returns>Calculated result</returns>
    public double Evaluate(string expression)
    {
        // A 1×1 matrix is unwrapped so that something like [5] or a single indexed cell still
        // counts as a scalar.
        var result = EvaluateGeneric(expression);
        return result switch
        {
            double d => d,
            MatrixValue m when m.Rows == 1 && m.Columns == 1 => m[0, 0],
            _ => throw new FormulaException("Expression result is not a scalar value")
        };
    }

    /// <summary>
    /// Evaluates an expression and returns a generic result (scalar or matrix).
    /// </summary>
    public object EvaluateGeneric(string expression)
    {
        // Tokenizing happens once per distinct text. Loops and user functions that call
        // EvaluateGeneric repeatedly with the same body take the cached path.
        if (!_tokenCache.TryGetValue(expression, out var cachedTokens))
        {
            var tokenizer = new Tokenizer(expression);
            cachedTokens = tokenizer.Tokenize();
            _tokenCache[expression] = cachedTokens;
        }
        _tokens = cachedTokens;
        _position = 0;
        var result = ParseExpressionGeneric();

        // After a full parse, anything left over is an error, for example "2 3" or a stray ')'.
        if (Current.Type != TokenType.EndOfInput)
            throw new FormulaException("Unexpected token: " + Current.Value);

        return result;
    }

    /// <summary>Sets a variable.</summary>
    /// <summary>Defines a numeric (scalar) variable.</summary>
    /// <param name="name">Variable name.</param>
    /// <param name="value">Value to assign.</param>
    public void SetVariable(string name, double value) => _variables[name] = value;

    /// <summary>Sets a string variable.</summary>
    public void SetStringVariable(string name, string value) => _stringVariables[name] = value;

    /// <summary>Gets a string variable.</summary>
    public string GetStringVariable(string name)
    {
        if (_stringVariables.TryGetValue(name, out var val)) return val;
        throw new FormulaException("Unknown string variable: " + name);
    }

    /// <summary>Registers a user-defined function.</summary>
    public void RegisterUserFunction(string name, string[] paramNames, string body)
    {
        _userFunctions[name] = (paramNames, body);
    }

    /// <summary>Sets a default unit description for a user function (e.g. f(x) => [m]).</summary>
    public void SetFunctionUnit(string name, UnitExpression? unit)
    {
        if (unit != null && !unit.IsEmpty)
            _functionUnits[name] = unit;
        else
            _functionUnits.Remove(name);
    }

    /// <summary>Gets the unit description of a user function.</summary>
    public UnitExpression? GetFunctionUnit(string name)
    {
        return _functionUnits.TryGetValue(name, out var unit) ? unit : null;
    }

    /// <summary>Removes a user-defined function.</summary>
    public void RemoveUserFunction(string name) => _userFunctions.Remove(name);

    /// <summary>Sets a variable's unit expression.</summary>
    public void SetVariableUnit(string name, UnitExpression? unit)
    {
        if (unit != null && !unit.IsEmpty)
            _variableUnits[name] = unit;
        else
            _variableUnits.Remove(name);
    }

    /// <summary>Gets a variable's unit expression.</summary>
    public UnitExpression? GetVariableUnit(string name)
    {
        return _variableUnits.TryGetValue(name, out var unit) ? unit : null;
    }

    /// <summary>Sets a matrix variable.</summary>
    public void SetMatrixVariable(string name, MatrixValue value) => _matrixVariables[name] = value;

    /// <summary>Sets a matrix element. Creates the matrix if it doesn't exist.</summary>
    public void SetMatrixElement(string name, int row, int col, double value)
    {
        if (!_matrixVariables.TryGetValue(name, out var matrix))
        {
            // row and col are 0-based. A negative index gives a size of at least 1, but the write
            // at the end would then fail on the negative index.
            var rows = System.Math.Max(row + 1, 1);
            var cols = System.Math.Max(col + 1, 1);
            matrix = new MatrixValue(rows, cols);
            _matrixVariables[name] = matrix;
        }

        // Growing copies the old cells into a larger matrix and replaces the stored variable. Any
        // caller holding the old MatrixValue instance will not see later writes.
        if (row >= matrix.Rows || col >= matrix.Columns)
        {
            var newRows = System.Math.Max(matrix.Rows, row + 1);
            var newCols = System.Math.Max(matrix.Columns, col + 1);
            var newMatrix = new MatrixValue(newRows, newCols);
            for (var i = 0; i < matrix.Rows; i++)
                for (var j = 0; j < matrix.Columns; j++)
                    newMatrix[i, j] = matrix[i, j];
            matrix = newMatrix;
            _matrixVariables[name] = matrix;
        }

        matrix[row, col] = value;
    }

    /// <summary>Parses and executes a matrix assignment like "V[i,j] := formula".</summary>
    /// <param name="expression">Expression starting with matrix indexing (e.g., "V[1,2] := 1 + 2")</param>
    /// <returns>True if the expression was a matrix assignment, false otherwise</returns>
    public bool TryParseAndSetMatrixElement(string expression, out double assignedValue)
    {
        assignedValue = 0;
        // A ':=' at position 0 has no left side, so it is not treated as an element assignment.
        var assignIdx = expression.IndexOf(":=");
        if (assignIdx <= 0) return false;

        var left = expression.Substring(0, assignIdx).Trim();
        var right = expression.Substring(assignIdx + 2).Trim();

        var bracketIdx = left.IndexOf('[');
        if (bracketIdx <= 0) return false;

        var varName = left.Substring(0, bracketIdx).Trim();
        // Indices are 1-based in the text. A single index addresses row 0, so V[3] := x writes
        // into column 3 of a row vector.
        var parts = left.Substring(bracketIdx + 1).TrimEnd(']').Split(',');

        if (parts.Length < 1 || parts.Length > 2) return false;

        // The right side is evaluated before the index expressions. If the right side fails,
        // nothing is written.
        assignedValue = Evaluate(right);

        int row, col;
        if (parts.Length == 1)
        {
            row = 0;
            col = (int)Evaluate(parts[0].Trim()) - 1;
        }
        else
        {
            row = (int)Evaluate(parts[0].Trim()) - 1;
            col = (int)Evaluate(parts[1].Trim()) - 1;
        }

        SetMatrixElement(varName, row, col, assignedValue);
        return true;
    }

    /// <summary>Gets a variable.</summary>
    /// <summary>Returns the value of a defined domain variable.</summary>
    /// <param name="name">Variable name.</param>
    /// <returns>Numeric value in the variable's base units.</returns>
    public double GetVariable(string name)
    {
        // Variables utilisateur d'abord (permet d'écraser les constantes)
        if (_variables.TryGetValue(name, out var value))
        {
            // Conversion m → mm en mode dessin (×1000)
            if (DrawingMode && _variableUnits.TryGetValue(name, out var unit) && unit.IsLengthUnit())
                return value * 1000;
            return value;
        }
        // Puis constantes
        if (_constants.TryGetValue(name, out value))
            return value;
        throw new FormulaException("Unknown variable: " + name);
    }

    /// <summary>Gets a matrix variable.</summary>
    public MatrixValue? GetMatrixVariable(string name)
    {
        return _matrixVariables.TryGetValue(name, out var value) ? value : null;
    }

    /// <summary>Checks if a variable exists (scalar, matrix, object, array, or string).</summary>
    public bool HasVariable(string name)
        => _variables.ContainsKey(name) || _constants.ContainsKey(name) ||
           _matrixVariables.ContainsKey(name) || _objectVariables.ContainsKey(name) ||
           _objectArrays.ContainsKey(name) || _stringVariables.ContainsKey(name);

    /// <summary>Gets all variables.</summary>
    public IReadOnlyDictionary<string, double> GetAllVariables() => _variables;

    /// <summary>Gets all matrix variables.</summary>
    public IReadOnlyDictionary<string, MatrixValue> GetAllMatrixVariables() => _matrixVariables;

    /// <summary>Gets all string variables.</summary>
    public IReadOnlyDictionary<string, string> GetAllStringVariables() => _stringVariables;

    /// <summary>Gets all user-defined functions.</summary>
    public IReadOnlyDictionary<string, (string[] ParamNames, string Body)> GetAllUserFunctions() => _userFunctions;

    /// <summary>Gets all variable units.</summary>
    public IReadOnlyDictionary<string, UnitExpression> GetAllVariableUnits() => _variableUnits;

    /// <summary>Clears all variables and object state.</summary>
    public void Clear()
    {
        _variables.Clear();
        _matrixVariables.Clear();
        _stringVariables.Clear();
        _objectVariables.Clear();
        _objectArrays.Clear();
        _userFunctions.Clear();
        _functionUnits.Clear();
        _variableUnits.Clear();
        _tokenCache.Clear();
        ShapeRegistry.Clear();
    }

    /// <summary>Removes a specific variable (any type).</summary>
    public void RemoveVariable(string name)
    {
        _variables.Remove(name);
        _matrixVariables.Remove(name);
        _stringVariables.Remove(name);
        _objectVariables.Remove(name);
        _objectArrays.Remove(name);
        _variableUnits.Remove(name);
        // A user function with the same name is removed as well, since a name is treated as one
        // symbol across all stores.
        _userFunctions.Remove(name);
    }

    /// <summary>Clears drawing shapes (for re-evaluation of the drawing sheet).</summary>
    public void ClearDrawingState()
    {
        // Scalar, matrix and string variables are kept. Only shapes and shape arrays are reset
        // before a drawing sheet is re-run.
        _objectVariables.Clear();
        _objectArrays.Clear();
        ShapeRegistry.Clear();
    }

    /// <summary>Sets an array element (e.g. myArray[1] := DrawRect(...)).</summary>
    public void SetObjectArrayElement(string name, int index, object value)
    {
        if (!_objectArrays.TryGetValue(name, out var dict))
        {
            dict = new Dictionary<int, object>();
            _objectArrays[name] = dict;
        }
        dict[index] = value;
    }

    /// <summary>Gets array elements for a graph (e.g. FEAShow["reactions_y"]).</summary>
    public IReadOnlyList<DrawingShape> GetShapesForGraph(string? graphName)
    {
        if (string.IsNullOrEmpty(graphName) || !_objectArrays.TryGetValue(graphName, out var dict))
            return Array.Empty<DrawingShape>();
        // Entries are returned in dictionary enumeration order, not sorted by index. Elements that
        // are not shapes are skipped.
        return dict.Values.OfType<DrawingShape>().ToList();
    }

    /// <summary>Returns true if an array variable exists.</summary>
    public bool HasObjectArray(string name) => _objectArrays.ContainsKey(name);

    /// <summary>
    /// Handles matrix element assignments, object array elements,
    /// and loop assignments (e.g. myVar[i] := ... for i := [1,2,3,4]).
    /// </summary>
    public bool TryParseAndSetGenericArrayElement(string expression, out object? assignedValue)
    {
        assignedValue = null;
        var assignIdx = expression.IndexOf(":=");
        if (assignIdx <= 0) return false;

        var left = expression.Substring(0, assignIdx).Trim();
        var right = expression.Substring(assignIdx + 2).Trim();

        var bracketIdx = left.IndexOf('[');
        if (bracketIdx <= 0) return false;

        var varName = left.Substring(0, bracketIdx).Trim();
        var parts = left.Substring(bracketIdx + 1).TrimEnd(']').Split(',');
        if (parts.Length is < 1 or > 2) return false;

        // Loop assignment: [i] := expr for i := [1, 2, 3, ...]
        if (parts.Length == 1)
        {
            var idxExpr = parts[0].Trim();
            // An index name that is an existing matrix turns the line into a loop assignment. A
            // scalar or unknown index falls through to a single-element write.
            if (_matrixVariables.TryGetValue(idxExpr, out var idxMatrix))
                return TryLoopAssign(varName, idxExpr, idxMatrix, right, out assignedValue);
        }

        assignedValue = EvaluateGeneric(right);

        // A scalar result is written into a matrix cell. A non-scalar result is stored only for
        // the 1-D form, in the object array, under the raw 1-based index, not idx-1.
        if (assignedValue is double scalarVal)
        {
            int row, col;
            if (parts.Length == 1)
            {
                row = 0;
                col = (int)Evaluate(parts[0].Trim()) - 1;
            }
            else
            {
                row = (int)Evaluate(parts[0].Trim()) - 1;
                col = (int)Evaluate(parts[1].Trim()) - 1;
            }

            SetMatrixElement(varName, row, col, scalarVal);
            return true;
        }
        else if (parts.Length == 1)
        {
            var idx = (int)Evaluate(parts[0].Trim());
            SetObjectArrayElement(varName, idx, assignedValue);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Loop assignment: ratio[i] := C1*x*(L-x)/f for i := [1,10,20,30,...]
    /// The index variable is temporarily set to each array element, the right expression
    /// is evaluated, and results are stored in the left matrix.
    /// </summary>
    private bool TryLoopAssign(string varName, string idxName, MatrixValue idxMatrix,
        string rightExpr, out object? assignedValue)
    {
        assignedValue = null;
        // The index matrix is treated as a vector. For a 2-D matrix, only the first row or first
        // column is used, depending on whether it has one row.
        var n = idxMatrix.Rows == 1 ? idxMatrix.Columns : idxMatrix.Rows;
        var isRowVector = idxMatrix.Rows == 1;

        // Save previous value of the loop variable
        bool hadPrevVal = _variables.TryGetValue(idxName, out var prevVal);

        // Remove from matrix variables during loop so parser doesn't interpret it as MATRIXNAME[idx]
        _matrixVariables.Remove(idxName);

        try
        {
            for (var k = 0; k < n; k++)
            {
                double idxVal;
                if (isRowVector)
                    idxVal = idxMatrix[0, k];
                else
                    idxVal = idxMatrix[k, 0];
                // Index values are rounded to the nearest integer, so 2.6 writes to slot 3. Scalar
                // results go into a row vector at idxInt-1; object results are keyed by idxInt.
                var idxInt = (int)System.Math.Round(idxVal);

                // Set the index variable to the current element — use variable context
                _variables[idxName] = idxVal;

                // Evaluate the expression with the current value
                var val = EvaluateGeneric(rightExpr);

                if (val is double d)
                {
                    // Store result in the left matrix at [0, idxInt-1] (row vector)
                    SetMatrixElement(varName, 0, idxInt - 1, d);
                }
                else
                {
                    SetObjectArrayElement(varName, idxInt, val);
                }
            }

            // Return the filled matrix or array
            if (_matrixVariables.TryGetValue(varName, out var rm))
                assignedValue = rm;
            else if (_objectArrays.ContainsKey(varName))
                assignedValue = _objectArrays[varName];
            return true;
        }
        finally
        {
            // Restore previous state
            _matrixVariables[idxName] = idxMatrix;
            // The finally block always puts the index matrix back and restores or removes the
            // scalar, even if the body throws midway, so the loop variable never leaks out.
            if (hadPrevVal)
                _variables[idxName] = prevVal;
            else
                _variables.Remove(idxName);
        }
    }

    /// <summary>
    /// This assumes the token list ends with EndOfInput and that Advance never steps past it, so
    /// Current stays in range.
    /// </summary>
    private Token Current => _tokens[_position];

    private Token Advance()
    {
        var token = Current;
        // Advance stops on the last token, EndOfInput. Repeated calls at the end return the same
        // token instead of running off the list.
        if (_position < _tokens.Count - 1)
            _position++;
        return token;
    }

    private bool IsComparisonOp(TokenType type)
    {
        return type == TokenType.GreaterThan || type == TokenType.GreaterOrEqual ||
               type == TokenType.LessThan || type == TokenType.LessOrEqual ||
               type == TokenType.NotEquals || type == TokenType.Equals;
    }

    /// <summary>
    /// Comparisons produce 1.0 or 0.0, and == is an exact floating-point comparison. For example,
    /// 0.1+0.2 == 0.3 gives 0.
    /// </summary>
    private double EvalComparison(TokenType op, double l, double r)
    {
        return op switch
        {
            TokenType.GreaterThan => l > r ? 1.0 : 0.0,
            TokenType.GreaterOrEqual => l >= r ? 1.0 : 0.0,
            TokenType.LessThan => l < r ? 1.0 : 0.0,
            TokenType.LessOrEqual => l <= r ? 1.0 : 0.0,
            TokenType.NotEquals => l != r ? 1.0 : 0.0,
            TokenType.Equals => l == r ? 1.0 : 0.0,
            _ => 0.0
        };
    }

    // ===== Generic parsing (scalars and matrices) =====

    private object ParseExpressionGeneric()
    {
        // Check for assignment: identifier := expression
        var assignResult = TryParseAssignment();
        // Assignment is tried first at every expression level, including nested arguments, so f(x
        // := 3) assigns x as a side effect.
        if (assignResult != null)
            return assignResult;

        var result = ParseAddSubGeneric();

        // Comparisons bind more loosely than + and -, and they chain left to right. For example, 1
        // < 2 < 3 evaluates as (1<2)=1 < 3, which is 1.
        while (IsComparisonOp(Current.Type))
        {
            var op = Advance();
            var right = ParseAddSubGeneric();
            double l = result is double d ? d : throw new FormulaException("Comparison requires scalar values");
            double r = right is double d2 ? d2 : throw new FormulaException("Comparison requires scalar values");
            result = EvalComparison(op.Type, l, r);
        }

        return result;
    }

    private object? TryParseAssignment()
    {
        // Save position to potentially backtrack
        var startPos = _position;

        // Need at least: identifier := ...
        if (Current.Type != TokenType.Identifier)
            return null;

        var varName = Advance().Value;

        // Check for :=
        if (Current.Type == TokenType.Assign)
        {
            Advance(); // consume :=

            // Parse the right-hand side expression
            var value = ParseExpressionGeneric();

            // The value is stored in the store that matches its type, and the name is removed from
            // the other stores, since ParsePrimaryGeneric searches object and string values first.
            _variables.Remove(varName);
            _matrixVariables.Remove(varName);
            _stringVariables.Remove(varName);
            _objectVariables.Remove(varName);
            if (value is double scalarValue)
            {
                _variables[varName] = scalarValue;
            }
            else if (value is MatrixValue matrixValue)
            {
                _matrixVariables[varName] = matrixValue;
            }
            else if (value is string strValue)
            {
                _stringVariables[varName] = strValue;
            }
            else if (value != null)
            {
                // Object value (drawing shape, AST, etc.)
                _objectVariables[varName] = value;
            }

            return value;
        }

        // Check for element assignment: varName[index] := value
        // May be scalar: x[1] := 5.0
        // Or 2D element: x[1,2] := 5.0
        if (Current.Type == TokenType.LBracket)
        {
            Advance(); // consume [

            // The index is parsed as a full expression. A non-scalar index is treated as not an
            // assignment, and the parser backtracks.
            var idxVal = ParseExpressionGeneric();
            double idxScalar;
            if (idxVal is double d) idxScalar = d;
            else { _position = startPos; return null; }

            // Check for 2D: [row, col]
            double? idxCol = null;
            if (Current.Type == TokenType.Comma)
            {
                Advance(); // consume ,
                var colVal = ParseExpressionGeneric();
                if (colVal is double cd) idxCol = cd;
                else { _position = startPos; return null; }
            }

            if (Current.Type != TokenType.RBracket)
            {
                _position = startPos;
                return null;
            }
            Advance(); // consume ]

            if (Current.Type != TokenType.Assign)
            {
                _position = startPos;
                return null;
            }
            Advance(); // consume :=

            // Parse RHS value (same level as scalar assignment to avoid consuming the trailing comma)
            var rhsVal = ParseExpressionGeneric();
            // A non-scalar right side is stored as 0 so the target stays a double matrix. The
            // expression still returns the original value.
            var scalar = rhsVal is double rhsD ? rhsD : 0.0;

            // 1-based text indices are rounded here, unlike the truncating (int) casts in
            // ParseMatrixIndexing. x[2.6] writes slot 3 but reads slot 2.
            var row = (int)System.Math.Round(idxScalar) - 1;

            if (idxCol.HasValue)
            {
                // 2D: var[r,c] := value
                var col = (int)System.Math.Round(idxCol.Value) - 1;
                if (_matrixVariables.TryGetValue(varName, out var m))
                {
                    m = EnsureMatrixSize(varName, m, row + 1, col + 1);
                    m[row, col] = scalar;
                }
                else
                {
                    var data = new double[row + 1, col + 1];
                    data[row, col] = scalar;
                    _matrixVariables[varName] = new MatrixValue(data);
                }
            }
            else
            {
                // 1D element: x[2] := 7.5 (non-scalar values are stored as 0 to keep matrix as double)
                if (_matrixVariables.TryGetValue(varName, out var m))
                {
                    // An existing vector grows along its own orientation. A 2-D matrix refuses a
                    // single index, since it could mean a whole row.
                    if (m.Rows == 1)
                    { m = EnsureMatrixSize(varName, m, 1, row + 1); m[0, row] = scalar; }
                    else if (m.Columns == 1)
                    { m = EnsureMatrixSize(varName, m, row + 1, 1); m[row, 0] = scalar; }
                    else
                        throw new FormulaException("Cannot assign scalar to matrix row. Use M[row,col] := value");
                }
                else
                {
                    // A new 1-D target is created as a row vector sized to the index. For example,
                    // x[3] := 7 on an unknown x gives [0, 0, 7].
                    var data = new double[1, row + 1];
                    data[0, row] = scalar;
                    _matrixVariables[varName] = new MatrixValue(data);
                }
            }

            return rhsVal;
        }

        // Not an assignment, backtrack
        _position = startPos;
        return null;
    }

    /// <summary>
    /// Grows a matrix to at least needRows × needCols, preserving existing elements.
    /// Updates the stored variable. Required when assignment indices exceed current size.
    /// </summary>
    private MatrixValue EnsureMatrixSize(string varName, MatrixValue matrix, int needRows, int needCols)
    {
        // The stored variable is replaced only when the matrix actually grows. Otherwise the same
        // instance is returned and written in place.
        if (needRows <= matrix.Rows && needCols <= matrix.Columns)
            return matrix;

        var newRows = System.Math.Max(matrix.Rows, needRows);
        var newCols = System.Math.Max(matrix.Columns, needCols);
        var data = new double[newRows, newCols];
        for (var r = 0; r < matrix.Rows; r++)
            for (var c = 0; c < matrix.Columns; c++)
                data[r, c] = matrix[r, c];
        var newMatrix = new MatrixValue(data);
        _matrixVariables[varName] = newMatrix;
        return newMatrix;
    }

    private object ParseAddSubGeneric()
    {
        var left = ParseTermGeneric();

        while (Current.Type == TokenType.Plus || Current.Type == TokenType.Minus)
        {
            var op = Advance();
            var right = ParseTermGeneric();

            // '+' concatenates when either side is a string. Numbers are formatted with the
            // invariant culture, so "L=" + 2.5 gives "L=2.5" in any locale. '-' on strings falls
            // through to the error.
            if (left is double lVal && right is double rVal)
                left = op.Type == TokenType.Plus ? lVal + rVal : lVal - rVal;
            else if (left is MatrixValue lMat && right is MatrixValue rMat)
                left = op.Type == TokenType.Plus ? MatrixValue.Add(lMat, rMat) : MatrixValue.Subtract(lMat, rMat);
            else if (op.Type == TokenType.Plus && (left is string || right is string))
                left = (left is double ? ((double)left).ToString(System.Globalization.CultureInfo.InvariantCulture) : left?.ToString() ?? "") +
                       (right is double ? ((double)right).ToString(System.Globalization.CultureInfo.InvariantCulture) : right?.ToString() ?? "");
            else
                throw new FormulaException("Cannot mix scalar and matrix in addition/subtraction");
        }

        return left;
    }

    private object ParseTermGeneric()
    {
        var left = ParsePowerGeneric();

        while (Current.Type == TokenType.Multiply || Current.Type == TokenType.Divide)
        {
            var op = Advance();
            var right = ParsePowerGeneric();

            if (left is double lVal && right is double rVal)
            {
                // Division by exact zero throws instead of producing Infinity. Near-zero divisors
                // still divide.
                if (op.Type == TokenType.Divide && rVal == 0)
                    throw new FormulaException("Division by zero");
                left = op.Type == TokenType.Multiply ? lVal * rVal : lVal / rVal;
            }
            else if (left is MatrixValue lMat && right is MatrixValue rMat)
            {
                if (op.Type == TokenType.Divide)
                    throw new FormulaException("Matrix division not supported");
                // Matrix times matrix is the matrix product, not an element-wise product.
                left = MatrixValue.Multiply(lMat, rMat);
            }
            else if (left is MatrixValue lMat2 && right is double rScalar)
            {
                if (op.Type == TokenType.Divide && rScalar == 0)
                    throw new FormulaException("Division by zero (matrix / scalar)");
                left = op.Type == TokenType.Multiply
                    ? MatrixValue.Multiply(lMat2, rScalar)
                    : MatrixValue.Multiply(lMat2, 1.0 / rScalar);
            }
            else if (left is double lScalar && right is MatrixValue rMat2)
            {
                if (op.Type == TokenType.Divide)
                    throw new FormulaException("Cannot divide scalar by matrix");
                left = MatrixValue.Multiply(rMat2, lScalar);
            }
            else
            {
                throw new FormulaException("Invalid operand types for multiplication/division");
            }
        }

        return left;
    }

    private object ParsePowerGeneric()
    {
        var left = ParseUnaryGeneric();

        if (Current.Type == TokenType.Power)
        {
            Advance();
            // The recursive call makes '^' right-associative: 2^3^2 = 2^9 = 512. Unary minus takes
            // the whole power, so -2^2 = -(2^2) = -4, and 2^-2 = 0.25.
            var right = ParsePowerGeneric();
            if (left is double lVal && right is double rVal)
                return System.Math.Pow(lVal, rVal);
            throw new FormulaException("Matrix exponentiation not supported");
        }

        return left;
    }

    private object ParseUnaryGeneric()
    {
        if (Current.Type == TokenType.Minus)
        {
            Advance();
            // Unary minus applies to the power after it, which gives -2^2 its -(2^2) reading.
            var primary = ParsePowerGeneric();
            if (primary is double d)
                return -d;
            if (primary is MatrixValue m)
                return MatrixValue.Multiply(m, -1.0);
            throw new FormulaException("Invalid unary minus operand");
        }

        if (Current.Type == TokenType.Plus)
            Advance();

        return ParsePrimaryGeneric();
    }

    private object ParsePrimaryGeneric()
    {
        var token = Current;

        if (token.Type == TokenType.Number)
        {
            Advance();
            // The literal is parsed with the current culture. This depends on the tokenizer
            // emitting a form that this culture accepts.
            return double.Parse(token.Value);
        }

        if (token.Type == TokenType.String)
        {
            Advance();
            var str = token.Value;
            // Strip surrounding single or double quotes: 'hello' or "hello" → hello
            var isSingleQuote = str.StartsWith("'") && str.EndsWith("'");
            // Quotes are stripped only when the same kind of quote opens and closes the string,
            // and the string is long enough to hold them.
            if (((str.StartsWith("\"") && str.EndsWith("\"")) || isSingleQuote) && str.Length >= 2)
                str = str.Substring(1, str.Length - 2);
            // Resolve {name} interpolation from stored string variables
            if (str.Contains('{'))
                str = InterpolateString(str);
            return str;
        }

        if (token.Type == TokenType.Identifier)
        {
            Advance();

            // Function call?
            if (Current.Type == TokenType.LParen)
            {
                return ParseFunctionCallGeneric(token.Value);
            }
            // Matrix indexing?
            if (Current.Type == TokenType.LBracket)
            {
                return ParseMatrixIndexing(token.Value);
            }
            // Object variable (shape, AST, etc)
            if (_objectVariables.TryGetValue(token.Value, out var obj))
            {
                return obj;
            }
            // String variable
            if (_stringVariables.TryGetValue(token.Value, out var strVal))
            {
                return strVal;
            }
            // Variable or constant
            if (_variables.TryGetValue(token.Value, out var varValue))
            {
                if (DrawingMode && _variableUnits.TryGetValue(token.Value, out var unit) && unit.IsLengthUnit())
                    return varValue * 1000;
                return varValue;
            }
            if (_constants.TryGetValue(token.Value, out var constValue))
                return constValue;
            // Matrix variable
            if (_matrixVariables.TryGetValue(token.Value, out var matValue))
                return matValue;

            // In drawing mode, undefined identifiers are treated as string labels
            if (DrawingMode && !_variables.ContainsKey(token.Value))
                return token.Value;

            return GetVariable(token.Value);
        }

        if (token.Type == TokenType.LParen)
        {
            Advance();
            var result = ParseExpressionGeneric();
            if (Current.Type != TokenType.RParen)
                throw new FormulaException("Expected ')'");
            Advance();
            return result;
        }

        if (token.Type == TokenType.LBracket)
        {
            return ParseMatrix();
        }

        throw new FormulaException("Unexpected token: " + token.Value);
    }

    private MatrixValue ParseMatrix()
    {
        // [[1,2,3],[4,5,6]] or [1,2,3] - row vector
        Advance(); // consume [

        // A single string element makes the whole matrix a string matrix. All other elements are
        // then kept as doubles or text.
        var rows = new List<List<object>>(); // Support mixed types (double or string)
        var isStringMatrix = false;

        if (Current.Type == TokenType.LBracket)
        {
            // Nested format: [[1,2], [3,4]]
            while (Current.Type == TokenType.LBracket)
            {
                var (row, rowIsString) = ParseMatrixRowMixed();
                rows.Add(row);
                if (rowIsString) isStringMatrix = true;
                // Rows end at the first non-comma, so [[1,2] [3,4]] stops after the first row and
                // then fails on the missing ']'.
                if (Current.Type != TokenType.Comma)
                    break;
                Advance(); // consume comma between rows
            }
        }
        else
        {
            // Single row: [1,2,3]
            var row = new List<object>();
            while (Current.Type != TokenType.RBracket && Current.Type != TokenType.EndOfInput)
            {
                var val = ParseExpressionGeneric();
                if (val is string) isStringMatrix = true;
                // Non-numeric elements are converted to text at this point, so a shape placed
                // inside a matrix becomes its ToString.
                row.Add(val is double dVal ? dVal : val?.ToString() ?? "");
                if (Current.Type != TokenType.Comma)
                    break;
                Advance();
            }
            rows.Add(row);
        }

        if (Current.Type != TokenType.RBracket)
            throw new FormulaException("Expected ']'");
        Advance(); // consume ]

        var numRows = rows.Count;
        // An empty literal "[]" still yields one row with zero columns, so rows[0] always exists
        // here.
        var numCols = rows[0].Count;

        // Verify all rows have the same length
        foreach (var r in rows)
            if (r.Count != numCols)
                throw new FormulaException("All rows must have the same number of columns");

        if (isStringMatrix)
        {
            var data = new object[numRows, numCols];
            for (var i = 0; i < numRows; i++)
                for (var j = 0; j < numCols; j++)
                    data[i, j] = rows[i][j];
            return new MatrixValue(data);
        }
        else
        {
            var data = new double[numRows, numCols];
            for (var i = 0; i < numRows; i++)
                for (var j = 0; j < numCols; j++)
                    data[i, j] = rows[i][j] is double dd ? dd : 0;
            return new MatrixValue(data);
        }
    }

    private (List<object> row, bool isStringRow) ParseMatrixRowMixed()
    {
        Advance(); // consume [
        var row = new List<object>();
        var isStringRow = false;

        while (Current.Type != TokenType.RBracket && Current.Type != TokenType.EndOfInput)
        {
            var val = ParseExpressionGeneric();
            if (val is string) isStringRow = true;
            row.Add(val is double dv ? dv : val?.ToString() ?? "");
            if (Current.Type != TokenType.Comma)
                break;
            Advance();
        }

        if (Current.Type != TokenType.RBracket)
            throw new FormulaException("Expected ']' at end of row");
        Advance();

        return (row, isStringRow);
    }

    private object ParseMatrixIndexing(string varName)
    {
        Advance(); // consume [

        // First index
        var firstIndex = ParseExpressionGeneric();
        double indexD;
        if (firstIndex is double d) indexD = d;
        else throw new FormulaException("Matrix index must be a number");

        // Indices are truncated toward zero before conversion from 1-based, so 2.9 addresses
        // element 2.
        var row = (int)indexD - 1; // 1-based to 0-based

        // Check for second index
        double? colD = null;
        var col = 0;
        if (Current.Type == TokenType.Comma)
        {
            Advance();
            var secondIndex = ParseExpressionGeneric();
            if (secondIndex is double d2) colD = d2;
            else throw new FormulaException("Matrix index must be a number");
            col = (int)(colD ?? 0) - 1; // 1-based to 0-based
        }

        // A missing ']' is tolerated. Parsing simply goes on from the current token.
        if (Current.Type == TokenType.RBracket)
            Advance();

        if (!_matrixVariables.TryGetValue(varName, out var matrix))
            throw new FormulaException("Matrix variable '" + varName + "' not found");

        // 2D access
        if (colD.HasValue)
        {
            if (row < 0 || row >= matrix.Rows)
                throw new FormulaException($"Row index {row + 1} out of range (1-{matrix.Rows})");
            if (col < 0 || col >= matrix.Columns)
                throw new FormulaException($"Column index {col + 1} out of range (1-{matrix.Columns})");
            return matrix.GetCell(row, col);
        }

        // 1D access: auto-detect (if it's a row vector with 1 row, use column)
        // If it's a column vector (1 column), use row
        if (matrix.Columns == 1)
        {
            if (row < 0 || row >= matrix.Rows)
                throw new FormulaException($"Index {row + 1} out of range (1-{matrix.Rows})");
            return matrix.GetCell(row, 0);
        }
        else if (matrix.Rows == 1)
        {
            if (row < 0 || row >= matrix.Columns)
                throw new FormulaException($"Index {row + 1} out of range (1-{matrix.Columns})");
            return matrix.GetCell(0, row);
        }
        else
        {
            // Row vector: M[i] returns a row vector
            if (row < 0 || row >= matrix.Rows)
                throw new FormulaException($"Row index {row + 1} out of range (1-{matrix.Rows})");
            var result = new double[1, matrix.Columns];
            for (var j = 0; j < matrix.Columns; j++)
                result[0, j] = matrix[row, j];
            return new MatrixValue(result);
        }
    }

    private object ParseFunctionCallGeneric(string functionName)
    {
        // Function names are matched case-insensitively for built-ins and special forms. User
        // functions are looked up by their exact spelling.
        var lowerName = functionName.ToLower();

        if (lowerName == "str")
            return ParseStrFunction();

        if (lowerName == "concat")
            return ParseConcatFunction();

        // Iterative functions - must be intercepted BEFORE parsing args
        if (lowerName == "sum" || lowerName == "prod")
            return ParseIterativeFunction(lowerName);

        if (lowerName == "for")
            return ParseForFunction();

        if (lowerName == "int")
            return ParseIntegralFunction();

        if (lowerName == "lim")
            return ParseLimitFunction();

        // Scalar functions only
        if (lowerName == "solve")
            return ParseSolveFunction();

        if (lowerName == "linterp")
            return ParseLinterpFunction();

        // Matrix functions
        if (lowerName == "range")
            return ParseRangeFunction();

        if (lowerName == "map")
            return ParseMapFunction();

        if (lowerName == "transpose")
            return ParseMatrixUnaryFunction(lowerName);

        if (lowerName == "inverse")
            return ParseMatrixUnaryFunction(lowerName);

        if (lowerName == "det")
            return ParseMatrixUnaryFunction(lowerName);

        if (lowerName == "identity")
            return ParseMatrixUnaryFunction(lowerName);

        if (lowerName == "rows" || lowerName == "cols" || lowerName == "len")
            return ParseMatrixUnaryFunction(lowerName);

        if (lowerName == "if")
            return ParseIfFunction();

        if (lowerName == "and" || lowerName == "or" || lowerName == "not")
            return ParseLogicalFunction(lowerName);

        if (lowerName == "piecewise" || lowerName == "selectcase")
            return ParsePiecewiseFunction();

        // Generic function dispatch (drawing functions, etc.)
        var isDrawingFunc = _genericFunctions.ContainsKey(lowerName);
        // Drawing calls switch DrawingMode on for the duration of argument parsing, so nested
        // arguments see mm lengths and labels. The finally block restores the caller's mode, even
        // after an exception.
        var saveDrawingMode = DrawingMode;
        if (isDrawingFunc)
            DrawingMode = true;

        try
        {
            // Normal function call - parse arguments now
            Advance(); // consume (

            if (isDrawingFunc)
            {
                var gArgs = new List<object>();
                if (Current.Type != TokenType.RParen)
                {
                    gArgs.Add(ParseExpressionGeneric());
                    while (Current.Type == TokenType.Comma)
                    {
                        Advance();
                        gArgs.Add(ParseExpressionGeneric());
                    }
                }

                // Support single string argument with comma-separated values
                // e.g. SimplyConnected('single, 0, 0') → SimplyConnected("single", 0, 0)
                if (gArgs.Count == 1 && gArgs[0] is string gStr && gStr.Contains(','))
                {
                    var parts = gStr.Split(',');
                    gArgs.Clear();
                    foreach (var part in parts)
                    {
                        var trimmed = part.Trim();
                        if (double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var num))
                            gArgs.Add(num);
                        else
                            gArgs.Add(trimmed);
                    }
                }

                if (Current.Type != TokenType.RParen)
                    throw new FormulaException("Expected ')' after function arguments");
                Advance(); // consume )

                return _genericFunctions[lowerName](gArgs.ToArray());
            }

            var args = new List<object>();
            if (Current.Type != TokenType.RParen)
            {
                args.Add(ParseExpressionGeneric());
                while (Current.Type == TokenType.Comma)
                {
                    Advance();
                    args.Add(ParseExpressionGeneric());
                }
            }

            if (Current.Type != TokenType.RParen)
                throw new FormulaException("Expected ')' after function arguments");
            Advance(); // consume )

            // Check for built-in function
            if (_functions.TryGetValue(lowerName, out var func))
            {
                // Built-ins accept scalars only. A matrix or string argument fails before the
                // function is called.
                var doubleArgs = args.Select(a => a is double d ? d : throw new FormulaException("Function arguments must be scalar values")).ToArray();
                return func(doubleArgs);
            }

            // Check for user-defined function
            if (_userFunctions.TryGetValue(functionName, out var userFunc))
            {
                return CallUserFunction(userFunc.ParamNames, userFunc.Body, args.ToArray());
            }

            throw new FormulaException("Unknown function: " + functionName);
        }
        finally
        {
            DrawingMode = saveDrawingMode;
        }
    }

    // ===== String interpolation: "Area: {fields.Add} [m²]" =====
    /// <summary>
    /// Resolves {name} placeholders in a string. Supports special keywords:
    /// e.g. "Total: {result} kg", "Current date: {date}", "User: {user}".
    /// </summary>
    /// <param name="template">Template string to interpolate.</param>
    /// <returns>Resolved string with all {name} placeholders replaced.</returns>
    private string InterpolateString(string template)
    {
        var sb = new StringBuilder();
        int i = 0;
        while (i < template.Length)
        {
            if (template[i] == '{')
            {
                // An unclosed '{' is copied literally and scanning goes on, so "a{b" comes out
                // unchanged.
                int end = template.IndexOf('}', i + 1);
                if (end < 0)
                {
                    sb.Append(template[i]);
                    i++;
                    continue;
                }
                var name = template.Substring(i + 1, end - i - 1).Trim();
                if (string.IsNullOrEmpty(name))
                {
                    // Empty braces are kept as "{}" and are not evaluated.
                    sb.Append("{}");
                    i = end + 1;
                    continue;
                }
                // Keywords
                if (name == "date")
                {
                    sb.Append(DateTime.Now.ToString("yyyy-MM-dd"));
                    i = end + 1;
                    continue;
                }
                if (name == "user")
                {
                    sb.Append(_userName ?? Environment.UserName);
                    i = end + 1;
                    continue;
                }
                // Variable lookup: string variable, then numeric
                if (_stringVariables.TryGetValue(name, out var str))
                {
                    sb.Append(str);
                    i = end + 1;
                    continue;
                }
                // The placeholder is evaluated on this same parser, which overwrites _tokens and
                // _position. The outer string token is being parsed at that moment, so both must
                // be put back before parsing resumes.
                var saveTokens = _tokens;
                var savePos = _position;
                try
                {
                    // Évaluer l'expression puis restaurer l'état du parseur courant
                    var result = EvaluateGeneric(name);
                    _tokens = saveTokens;
                    _position = savePos;

                    if (result is double dd)
                    {
                        // Formatter selon les settings de page
                        var mode = FormatSettings?.NumberFormat ?? NumberFormatMode.Auto;
                        var decimals = FormatSettings?.DecimalPlaces ?? 2;
                        // Unité de la variable (pour Auto/Units/Engineering)
                        var varUnit = GetVariableUnit(name);
                        if (varUnit != null && !varUnit.IsEmpty)
                        {
                            // Adapter l'unité affichée (km pour 50000 m)
                            var (unitStr, adaptedValue) = varUnit.GetBestDisplay(dd);
                            sb.Append(PageSettings.FormatNumber(adaptedValue, mode, decimals));
                            if (!string.IsNullOrEmpty(unitStr)) sb.Append(' ').Append(unitStr);
                        }
                        else
                        {
                            sb.Append(PageSettings.FormatNumber(dd, mode, decimals));
                        }
                    }
                    else if (result is string s)
                    {
                        sb.Append(s);
                    }
                    else
                    {
                        sb.Append(result?.ToString() ?? "");
                    }
                }
                catch
                {
                    _tokens = saveTokens;
                    _position = savePos;
                    sb.Append('{').Append(name).Append('}');
                }
                i = end + 1;
            }
            else
            {
                sb.Append(template[i]);
                i++;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Resolves {name} placeholders in a cell text. Returns the text unchanged if no {} is found.
    /// </summary>
    /// <param name="text">Text containing {name} placeholders.</param>
    /// <returns>Interpolated text.</returns>
    public string? InterpolateCellText(string? text)
    {
        if (string.IsNullOrEmpty(text) || !text.Contains('{'))
            return text;
        return InterpolateString(text);
    }

    /// <summary>
    /// The user name used for {user} interpolation keyword.
    /// </summary>
    public string? UserName
    {
        get => _userName;
        set => _userName = value;
    }

    private object ParseStrFunction()
    {
        Advance(); // consume (

        var valueArg = ParseExpressionGeneric();
        // The default "G" gives the shortest round-trip form. Any .NET numeric format string is
        // accepted, for example "F2" on 3.14159 gives "3.14", always with a '.' separator.
        string format = "G";

        if (Current.Type == TokenType.Comma)
        {
            Advance(); // consume ,
            var formatArg = ParseExpressionGeneric();
            if (formatArg is string formatStr)
                format = formatStr;
            else
                throw new FormulaException("str() format argument must be a string");
        }

        if (Current.Type != TokenType.RParen)
            throw new FormulaException("Expected ')' after str() arguments");
        Advance(); // consume )

        // Format the numeric value
        if (valueArg is double dbl)
            return dbl.ToString(format, CultureInfo.InvariantCulture);
        if (valueArg is string str)
            return str;
        return valueArg?.ToString() ?? "";
    }

    private object ParseConcatFunction()
    {
        Advance(); // consume (

        var result = new StringBuilder();
        if (Current.Type != TokenType.RParen)
        {
            var first = ParseExpressionGeneric();
            result.Append(first is double d ? d.ToString(CultureInfo.InvariantCulture) : first?.ToString() ?? "");
            while (Current.Type == TokenType.Comma)
            {
                Advance();
                var next = ParseExpressionGeneric();
                result.Append(next is double d2 ? d2.ToString(CultureInfo.InvariantCulture) : next?.ToString() ?? "");
            }
        }
        if (Current.Type != TokenType.RParen)
            throw new FormulaException("Expected ')' after concat() arguments");
        Advance(); // consume )

        return result.ToString();
    }

    /// <summary>
    /// This scalar-only parser chain is used inside loop, integral and solve bodies that are
    /// re-parsed many times. Its primaries return doubles only.
    /// </summary>
    private double ParseExpression()
    {
        var result = ParseAddSub();

        // Support comparisons: a > b, a >= b, a < b, a <= b, a != b, a == b
        while (IsComparisonOp(Current.Type))
        {
            var op = Advance();
            var right = ParseAddSub();
            result = EvalComparison(op.Type, result, right);
        }

        return result;
    }

    private double ParseAddSub()
    {
        var result = ParseTerm();

        while (Current.Type == TokenType.Plus || Current.Type == TokenType.Minus)
        {
            var op = Advance();
            var right = ParseTerm();
            result = op.Type == TokenType.Plus ? result + right : result - right;
        }

        return result;
    }

    private double ParseTerm()
    {
        var result = ParsePower();

        while (Current.Type == TokenType.Multiply || Current.Type == TokenType.Divide)
        {
            var op = Advance();
            var right = ParsePower();

            if (op.Type == TokenType.Divide && right == 0)
                throw new FormulaException("Division by zero");

            result = op.Type == TokenType.Multiply ? result * right : result / right;
        }

        return result;
    }

    private double ParsePower()
    {
        var result = ParseUnary();

        if (Current.Type == TokenType.Power)
        {
            Advance();
            var right = ParsePower(); // Right associative
            result = System.Math.Pow(result, right);
        }

        return result;
    }

    private double ParseUnary()
    {
        if (Current.Type == TokenType.Minus)
        {
            Advance();
            return -ParsePower();
        }

        if (Current.Type == TokenType.Plus)
            Advance();

        return ParsePrimary();
    }

    private double ParsePrimary()
    {
        var token = Current;

        if (token.Type == TokenType.Number)
        {
            Advance();
            return double.Parse(token.Value);
        }

        if (token.Type == TokenType.String)
        {
            Advance();
            // A string in a scalar context evaluates to NaN rather than throwing, so the NaN then
            // spreads through the arithmetic.
            return double.NaN; // Strings not valid in scalar context
        }

        if (token.Type == TokenType.Identifier)
        {
            Advance();

            // Function call?
            if (Current.Type == TokenType.LParen)
            {
                return ParseFunctionCall(token.Value);
            }
            // Matrix indexing?
            if (Current.Type == TokenType.LBracket)
            {
                var matVal = ParseMatrixIndexing(token.Value);
                if (matVal is double d) return d;
                throw new FormulaException("Matrix element is not a number");
            }
            // Variable or constant
            return GetVariable(token.Value);
        }

        if (token.Type == TokenType.LParen)
        {
            Advance();
            var result = ParseExpression();
            if (Current.Type != TokenType.RParen)
                throw new FormulaException("Expected ')'");
            Advance();
            return result;
        }

        throw new FormulaException("Unexpected token: " + token.Value);
    }

    private double ParseFunctionCall(string functionName)
    {
        var lowerName = functionName.ToLower();

        // Check for iterative functions BEFORE parsing arguments
        if (lowerName == "sum" || lowerName == "prod")
        {
            return ParseIterativeFunction(lowerName);
        }

        if (lowerName == "for")
        {
            var result = ParseForFunction();
            if (result is double d) return d;
            // In a scalar context, for() gives its last per-iteration value. For example,
            // for(n,1,3,n^2) gives 9.
            if (result is MatrixValue m && m.Data.GetLength(1) > 0)
                return m.Data[0, m.Data.GetLength(1) - 1]; // Return last value
            return 0;
        }

        if (lowerName == "int")
        {
            return ParseIntegralFunction();
        }

        if (lowerName == "lim")
        {
            return ParseLimitFunction();
        }

        if (lowerName == "solve")
        {
            return ParseSolveFunction();
        }

        if (lowerName == "linterp")
        {
            var result = ParseLinterpFunction();
            if (result is double d) return d;
            throw new FormulaException("linterp must return a scalar");
        }

        if (lowerName == "range")
        {
            var result = ParseRangeFunction();
            if (result is double d) return d;
            throw new FormulaException("range returns an array, not a scalar");
        }

        if (lowerName == "map")
        {
            var result = ParseMapFunction();
            if (result is double d) return d;
            throw new FormulaException("map returns an array, not a scalar");
        }

        if (lowerName == "transpose" || lowerName == "inverse" || lowerName == "det" || lowerName == "identity"
            || lowerName == "rows" || lowerName == "cols" || lowerName == "len")
        {
            var result = ParseMatrixUnaryFunction(lowerName);
            if (result is double d) return d;
            throw new FormulaException(lowerName + " returned non-scalar");
        }

        if (lowerName == "if")
        {
            var result = ParseIfFunction();
            if (result is double d) return d;
            // A non-scalar result from the chosen branch becomes 0 in this context.
            return 0; // Shouldn't happen in scalar context
        }

        if (lowerName == "and" || lowerName == "or" || lowerName == "not")
        {
            var result = ParseLogicalFunction(lowerName);
            if (result is double d) return d;
            return 0;
        }

        if (lowerName == "piecewise" || lowerName == "selectcase")
        {
            var result = ParsePiecewiseFunction();
            if (result is double d) return d;
            return 0;
        }

        Advance(); // consume (

        // Normal function call - parse arguments now
        var args = new List<double>();
        if (Current.Type != TokenType.RParen)
        {
            args.Add(ParseExpression());
            while (Current.Type == TokenType.Comma)
            {
                Advance();
                args.Add(ParseExpression());
            }
        }

        if (Current.Type != TokenType.RParen)
            throw new FormulaException("Expected ')' after function arguments");
        Advance(); // consume )

        if (_functions.TryGetValue(lowerName, out var func))
            return func(args.ToArray());

        if (_userFunctions.TryGetValue(functionName, out var userFunc))
        {
            var objArgs = args.Select(d => (object)d).ToArray();
            var r = CallUserFunction(userFunc.ParamNames, userFunc.Body, objArgs);
            if (r is double rd) return rd;
            throw new FormulaException("Function '" + functionName + "' did not return a scalar value");
        }

        throw new FormulaException("Unknown function: " + functionName);
    }

    /// <summary>
    /// Parses iterative functions (sum, prod) with proper variable context handling.
    /// Syntax: sum(variable=start, end, body) or sum(variable, start, end, body)
    /// </summary>
    private double ParseIterativeFunction(string functionName)
    {
        Advance(); // consume (

        // Parse initialization part
        if (Current.Type != TokenType.Identifier)
            throw new FormulaException(functionName + ": Expected variable name");

        var varName = Advance().Value;

        double startVal, endVal;

        // Check format: variable=start or variable, start
        if (Current.Type == TokenType.Assign || Current.Type == TokenType.Equals)
        {
            Advance(); // consume =
            startVal = ParseExpression();

            if (Current.Type != TokenType.Comma)
                throw new FormulaException(functionName + ": Expected ',' after start value");
            Advance(); // consume ,

            endVal = ParseExpression();
        }
        else if (Current.Type == TokenType.Comma)
        {
            Advance(); // consume ,
            startVal = ParseExpression();

            if (Current.Type != TokenType.Comma)
                throw new FormulaException(functionName + ": Expected ',' after start value");
            Advance(); // consume ,
            endVal = ParseExpression();
        }
        else
        {
            throw new FormulaException(functionName + ": Invalid format. Expected 'var=start' or 'var, start'");
        }

        if (Current.Type != TokenType.Comma)
            throw new FormulaException(functionName + ": Expected ',' before body expression");
        Advance(); // consume ,

        // Save position where body expression starts
        var bodyStartPos = _position;

        // Skip body to find closing paren
        var depth = 1;
        while (depth > 0 && Current.Type != TokenType.EndOfInput)
        {
            if (Current.Type == TokenType.LParen) depth++;
            else if (Current.Type == TokenType.RParen) depth--;
            if (depth > 0) Advance();
        }

        if (Current.Type != TokenType.RParen)
            throw new FormulaException(functionName + ": Expected ')' at end");
        Advance(); // consume )

        var endPos = _position;

        // Now iterate and evaluate body with different variable values
        double result = (functionName == "sum") ? 0 : 1;
        // The bounds are rounded and the step is +1 only. When end is below start the loop does
        // not run, so sum gives 0 and prod gives 1.
        var start = (int)System.Math.Round(startVal);
        var end = (int)System.Math.Round(endVal);

        // Save existing variables to restore after iteration (prevents leaking loop vars)
        bool hadScalar = _variables.TryGetValue(varName, out var prevScalar);
        bool hadMatrix = _matrixVariables.TryGetValue(varName, out var prevMatrix);
        // Remove matrix variable during loop so parser doesn't treat varName as matrix indexing
        if (hadMatrix) _matrixVariables.Remove(varName);

        try
        {
            for (var k = start; k <= end; k++)
            {
                _variables[varName] = k;

                // Each iteration rewinds to the body's first token and parses it again with the
                // new counter value.
                _position = bodyStartPos;
                var bodyResult = ParseExpression();

                if (functionName == "sum")
                    result += bodyResult;
                else // prod
                    result *= bodyResult;
            }
        }
        finally
        {
            // Restore matrix variable first so it's back in context
            if (hadMatrix) _matrixVariables[varName] = prevMatrix!;
            // Then restore (clear) the scalar variable — prevents leaking loop counter
            if (hadScalar) _variables[varName] = prevScalar;
            else _variables.Remove(varName);
            // Parsing resumes after the closing ')' whether the body finished or threw.
            _position = endPos;
        }

        return result;
    }

    /// <summary>
    /// Parses for function with imbricated expressions.
    /// Syntax: for(variable, start, end, expr1, expr2, ...) or for(variable=start, end, expr1, expr2, ...)
    /// Returns an array of the per-iteration results: for(n, 1, 10, n^2) returns [1,4,9,16,25,36,49,64,81,100]
    /// </summary>
    private object ParseForFunction()
    {
        Advance(); // consume (

        // Parse variable name
        if (Current.Type != TokenType.Identifier)
            throw new FormulaException("for: Expected variable name");

        var varName = Advance().Value;

        double startVal, endVal;

        // Check format: variable=start or variable, start
        if (Current.Type == TokenType.Assign || Current.Type == TokenType.Equals)
        {
            Advance(); // consume =
            startVal = ParseExpression();

            if (Current.Type != TokenType.Comma)
                throw new FormulaException("for: Expected ',' after start value");
            Advance(); // consume ,

            endVal = ParseExpression();
        }
        else if (Current.Type == TokenType.Comma)
        {
            Advance(); // consume ,
            startVal = ParseExpression();

            if (Current.Type != TokenType.Comma)
                throw new FormulaException("for: Expected ',' after start value");
            Advance(); // consume ,

            endVal = ParseExpression();
        }
        else
        {
            throw new FormulaException("for: Invalid format. Expected 'var=start' or 'var, start'");
        }

        // Parse expressions separated by commas (at top level only)
        var expressions = new List<int>(); // Keep positions instead of compiled expressions
        if (Current.Type != TokenType.Comma)
            throw new FormulaException("for: Expected ',' before body expression");
        Advance(); // consume ,

        // Save the position AFTER consuming the comma (start of body expressions)
        expressions.Add(_position);

        // Skip body expressions separated by commas to find end paren
        var depth = 1;
        // Commas inside brackets are not separators, so a body like [k, k^2] stays one expression.
        var bracketDepth = 0;

        while (depth > 0 && Current.Type != TokenType.EndOfInput)
        {
            if (Current.Type == TokenType.LParen) depth++;
            else if (Current.Type == TokenType.RParen) depth--;
            else if (Current.Type == TokenType.LBracket) bracketDepth++;
            else if (Current.Type == TokenType.RBracket) bracketDepth--;

            // Only treat commas as top-level separators (not inside parens or brackets)
            if (depth == 1 && bracketDepth == 0 && Current.Type == TokenType.Comma)
            {
                Advance(); // consume comma
                expressions.Add(_position); // Save start position of next expression
            }
            else if (depth > 0)
            {
                Advance();
            }
        }

        if (Current.Type != TokenType.RParen)
            throw new FormulaException("for: Expected ')' at end");
        Advance(); // consume )

        var endPos = _position;

        // Now do the actual loop iteration
        if (expressions.Count == 0)
            throw new FormulaException("for: At least one body expression required");

        var start = (int)System.Math.Round(startVal);
        var end = (int)System.Math.Round(endVal);

        // Direction: up or down
        var direction = (start <= end) ? 1 : -1;

        // Save existing variables to restore after iteration
        bool hadVarValScalar = _variables.TryGetValue(varName, out var prevForScalar);
        bool hadVarValMatrix = _matrixVariables.TryGetValue(varName, out var prevForMatrix);
        // Remove matrix variable during loop so parser doesn't treat varName as matrix indexing
        if (hadVarValMatrix) _matrixVariables.Remove(varName);

        var loopResults = new List<object>();
        object finalResult = 0.0;

        try
        {
            for (var k = start; direction > 0 ? k <= end : k >= end; k += direction)
            {
                _variables[varName] = k;

                // Evaluate all expressions and collect results
                object innerResult = 0.0;
                for (var exprIdx = 0; exprIdx < expressions.Count; exprIdx++)
                {
                    // Restore position to each expression start
                    _position = expressions[exprIdx];
                    innerResult = ParseExpressionGeneric();
                }
                loopResults.Add(innerResult);
                finalResult = innerResult;
            }
        }
        finally
        {
            // Restore matrix variable first so it's back in context
            if (hadVarValMatrix) _matrixVariables[varName] = prevForMatrix!;
            // Then restore (clear) the scalar variable
            if (hadVarValScalar) _variables[varName] = prevForScalar;
            else _variables.Remove(varName);
            _position = endPos;
        }

        // Return all results as an array (matrix)
        if (loopResults.Count > 0)
        {
            // Check if all results are row vectors of the same size (2D array case)
            bool allRows = true;
            var numCols = -1;
            foreach (var r in loopResults)
            {
                if (r is MatrixValue mat && mat.Rows == 1)
                {
                    if (numCols == -1) numCols = mat.Columns;
                    else if (mat.Columns != numCols) { allRows = false; break; }
                }
                else { allRows = false; break; }
            }

            // Same-width row vectors are stacked into a matrix. For example, for(i,1,2,[i,i^2])
            // gives [[1,1],[2,4]].
            if (allRows && numCols > 0)
            {
                // Build 2D array: each row is a computed vector
                var result2D = new double[loopResults.Count, numCols];
                for (var r = 0; r < loopResults.Count; r++)
                {
                    var rowMat = (MatrixValue)loopResults[r];
                    for (var c = 0; c < numCols; c++)
                        result2D[r, c] = rowMat[0, c];
                }
                return new MatrixValue(result2D);
            }

            // Check if all results are simple scalars
            var allScalars = true;
            foreach (var r in loopResults)
            {
                if (r is not double) { allScalars = false; break; }
            }

            if (allScalars)
            {
                var arrayResult = new double[1, loopResults.Count];
                for (var i = 0; i < loopResults.Count; i++)
                {
                    arrayResult[0, i] = (double)loopResults[i];
                }
                return new MatrixValue(arrayResult);
            }
        }

        // Return the final (last) result for mixed result types
        return finalResult;
    }

    /// <summary>
    /// Integrates a function numerically using Simpson's rule.
    /// Syntax: int(function, variable, lower_bound, upper_bound)
    /// </summary>
    private double ParseIntegralFunction()
    {
        Advance(); // consume (

        // Save position where integrand starts
        var integrandStartPos = _position;

        // Skip integrand to find commas (we need to evaluate it multiple times)
        var depth = 1;
        while (Current.Type != TokenType.EndOfInput)
        {
            if (Current.Type == TokenType.LParen) depth++;
            else if (Current.Type == TokenType.RParen) depth--;
            // The integrand ends at the first comma at depth 1 or at the ')' that closes int.
            if (depth == 0 || (Current.Type == TokenType.Comma && depth == 1)) break;
            Advance();
        }

        // Now we're at the comma after integrand
        if (Current.Type != TokenType.Comma)
            throw new FormulaException("int: Expected ',' after integrand");
        Advance(); // consume ,

        // Parse variable name
        if (Current.Type != TokenType.Identifier)
            throw new FormulaException("int: Expected variable name");
        var varName = Current.Value;
        Advance();

        if (Current.Type != TokenType.Comma)
            throw new FormulaException("int: Expected ',' after variable name");
        Advance(); // consume ,

        // Parse lower bound
        var lowerBound = ParseExpression();

        if (Current.Type != TokenType.Comma)
            throw new FormulaException("int: Expected ',' after lower bound");
        Advance(); // consume ,

        // Parse upper bound
        var upperBound = ParseExpression();

        if (Current.Type != TokenType.RParen)
            throw new FormulaException("int: Expected ')' at end");
        Advance(); // consume )

        var endPos = _position;

        // If lower == upper, integral is 0
        if (System.Math.Abs(upperBound - lowerBound) < 1e-15)
            return 0;

        // Use Simpson's rule with 100 intervals
        var intervals = 100;
        // For example, int(x^2, x, 0, 3) uses h = 0.03 and gives 9 exactly, because Simpson's rule
        // is exact for cubics.
        var h = (upperBound - lowerBound) / intervals;
        var sum = 0.0;

        // Save existing variable (scalar and matrix)
        bool hadVarValScalar = _variables.TryGetValue(varName, out var prevIntScalar);
        bool hadVarValMatrix = _matrixVariables.TryGetValue(varName, out var prevIntMatrix);
        // Remove matrix variable during loop so parser doesn't treat varName as matrix indexing
        if (hadVarValMatrix) _matrixVariables.Remove(varName);

        try
        {
            // Evaluate at f(lower)
            _variables[varName] = lowerBound;
            _position = integrandStartPos;
            sum += ParseExpression();

            // Evaluate at f(upper)
            _variables[varName] = upperBound;
            _position = integrandStartPos;
            sum += ParseExpression();

            // Apply Simpson's rule: h/3 * (f(a) + 4*f(a+h) + 2*f(a+2h) + 4*f(a+3h) + ... + f(b))
            for (var i = 1; i < intervals; i++)
            {
                _variables[varName] = lowerBound + i * h;
                _position = integrandStartPos;
                var fValue = ParseExpression();

                // Coefficients alternate: 4, 2, 4, 2, ..., 4
                sum += (i % 2 == 1) ? 4 * fValue : 2 * fValue;
            }

            return (sum * h) / 3.0;
        }
        finally
        {
            // Restore matrix variable first so it's back in context
            if (hadVarValMatrix) _matrixVariables[varName] = prevIntMatrix!;
            // Then restore (clear) the scalar variable
            if (hadVarValScalar) _variables[varName] = prevIntScalar;
            else _variables.Remove(varName);
            _position = endPos;
        }
    }

    /// <summary>
    /// Takes a limit numerically: the body is evaluated ever closer to the approach value, from the
    /// side a trailing + or - names, else from both sides, which must agree.
    /// Syntax: lim(variable, approach[+|-], body)
    /// </summary>
    private double ParseLimitFunction()
    {
        Advance(); // consume (

        if (Current.Type != TokenType.Identifier)
            throw new FormulaException("lim: Expected variable name");
        var varName = Advance().Value;

        if (Current.Type != TokenType.Comma)
            throw new FormulaException("lim: Expected ',' after variable name");
        Advance(); // consume ,

        // The approach runs to the next comma at depth 1. A + or - right before that comma names
        // the side (x→a⁺, x→a⁻) and is left out when the approach value is parsed.
        var approachStartPos = _position;
        var depth = 1;
        while (Current.Type != TokenType.EndOfInput)
        {
            if (Current.Type == TokenType.LParen || Current.Type == TokenType.LBracket) depth++;
            else if (Current.Type == TokenType.RParen || Current.Type == TokenType.RBracket) depth--;
            if (depth == 0 || (Current.Type == TokenType.Comma && depth == 1)) break;
            Advance();
        }
        if (Current.Type != TokenType.Comma)
            throw new FormulaException("lim: Expected ',' after approach value");
        var commaPos = _position;
        var sideType = _tokens[commaPos - 1].Type;
        var side = commaPos - 1 <= approachStartPos ? 0
            : sideType == TokenType.Plus ? 1 : sideType == TokenType.Minus ? -1 : 0;

        // The approach is parsed from its own tokens, so the side sign is not read as an operator.
        var outerTokens = _tokens;
        _tokens = outerTokens.GetRange(approachStartPos, commaPos - approachStartPos - System.Math.Abs(side));
        _tokens.Add(new Token(TokenType.EndOfInput, "", 0));
        _position = 0;
        double approach;
        try
        {
            approach = ParseExpression();
            if (Current.Type != TokenType.EndOfInput)
                throw new FormulaException("lim: Unexpected token: " + Current.Value);
        }
        finally
        {
            _tokens = outerTokens;
            _position = commaPos;
        }
        Advance(); // consume ,

        // Skip body to find closing paren
        var bodyStartPos = _position;
        depth = 1;
        while (depth > 0 && Current.Type != TokenType.EndOfInput)
        {
            if (Current.Type == TokenType.LParen) depth++;
            else if (Current.Type == TokenType.RParen) depth--;
            if (depth > 0) Advance();
        }
        if (Current.Type != TokenType.RParen)
            throw new FormulaException("lim: Expected ')' at end");
        Advance(); // consume )
        var endPos = _position;

        bool hadScalar = _variables.TryGetValue(varName, out var prevScalar);
        bool hadMatrix = _matrixVariables.TryGetValue(varName, out var prevMatrix);
        if (hadMatrix) _matrixVariables.Remove(varName);

        // x steps to a ± 0.1, a ± 0.01, ... (scaled by |a| above 1), or out to ±10, ±100, ... for
        // an infinite a. Steps count while each draws closer to the one before (further in, rounding
        // takes over); the last of them, extrapolated by Aitken's Δ², is the estimate. Values that
        // only grow in size diverge to ±∞.
        double OneSide(int s)
        {
            var infinite = double.IsInfinity(approach);
            var values = new List<double>();
            for (var k = 1; k <= 15; k++)
            {
                _variables[varName] = infinite
                    ? System.Math.Sign(approach) * System.Math.Pow(10, k)
                    : approach + s * System.Math.Pow(10, -k) * System.Math.Max(1, System.Math.Abs(approach));
                _position = bodyStartPos;
                values.Add(ParseExpression());
            }
            var n = 2;
            while (n < values.Count && System.Math.Abs(values[n] - values[n - 1]) < System.Math.Abs(values[n - 1] - values[n - 2])) n++;
            double last = values[n - 1], d = last - values[n - 2];
            if (System.Math.Abs(d) <= 1e-6 * System.Math.Max(1, System.Math.Abs(last)))
                return n > 2 ? last - d * d / (d - (values[n - 2] - values[n - 3])) : last;
            if (values.Zip(values.Skip(1)).All(p => System.Math.Abs(p.Second) > System.Math.Abs(p.First)))
                return System.Math.Sign(values[^1]) * double.PositiveInfinity;
            throw new FormulaException("lim: The limit does not converge");
        }

        try
        {
            if (side != 0 || double.IsInfinity(approach))
                return OneSide(side);
            var left = OneSide(-1);
            var right = OneSide(1);
            if (left == right || double.IsFinite(left) && System.Math.Abs(left - right) <= 1e-6 * System.Math.Max(1, System.Math.Abs(left)))
                return (left + right) / 2;
            throw new FormulaException("lim: The left and right limits differ");
        }
        finally
        {
            if (hadMatrix) _matrixVariables[varName] = prevMatrix!;
            if (hadScalar) _variables[varName] = prevScalar;
            else _variables.Remove(varName);
            _position = endPos;
        }
    }

    /// <summary>
    /// Calls a user-defined function with the given arguments.
    /// Saves and restores variable context, tokens, and position.
    /// </summary>
    private object CallUserFunction(string[] paramNames, string body, object[] args)
    {
        // Arity is checked exactly. There are no optional or variadic parameters.
        if (args.Length != paramNames.Length)
            throw new FormulaException($"Function expects {paramNames.Length} argument(s), got {args.Length}");

        _userFuncCallDepth++;
        if (_userFuncCallDepth > MaxUserFuncCallDepth)
        {
            // The increment above has no matching finally on this path, so it is undone here; each
            // outer frame's finally then undoes its own.
            _userFuncCallDepth--;
            throw new FormulaException("Maximum function call depth exceeded (possible circular reference)");
        }

        // Save old variable values (scalar and matrix, MUST handle both — names collide!)
        var savedScalars = new (string Name, bool Had, double Value)[paramNames.Length];
        var savedMatrices = new (string Name, bool Had, MatrixValue? Value)[paramNames.Length];
        var evalTokens = _tokens;
        var evalPos = _position;
        try
        {
            for (var i = 0; i < paramNames.Length; i++)
            {
                var name = paramNames[i];
                savedScalars[i] = (name, _variables.TryGetValue(name, out var sv), sv);
                savedMatrices[i] = (name, _matrixVariables.TryGetValue(name, out var mv), mv);

                // Only doubles and matrices can be bound. String or shape arguments throw, and the
                // finally below restores the parameters saved so far and the depth.
                if (args[i] is double dd)
                {
                    _variables[name] = dd;
                    _matrixVariables.Remove(name);
                }
                else if (args[i] is MatrixValue mat)
                {
                    // Each parameter is bound in exactly one store, so a caller's scalar with the
                    // same name cannot shadow a matrix argument, or the other way round.
                    _matrixVariables[name] = mat;   // Assign FIRST — matrix presence signals indexing mode
                    _variables.Remove(name);        // Then clear scalar so parser doesn't treat name as scalar
                }
                else
                {
                    throw new FormulaException($"Unsupported argument type for parameter '{name}'");
                }
            }

            // Parameters are bound in the shared variable stores, not a separate scope, so the
            // body can also read and assign the caller's other variables. Assignments to parameter
            // names are undone by the restore below.
            return EvaluateGeneric(body);
        }
        finally
        {
            // Restore tokens, position, and depth
            _userFuncCallDepth--;
            _tokens = evalTokens;
            _position = evalPos;

            // Restore original variable values (only those saved before a failed binding)
            for (var i = 0; i < paramNames.Length && savedScalars[i].Name != null; i++)
            {
                var name = paramNames[i];
                if (savedScalars[i].Had) _variables[name] = savedScalars[i].Value;
                else _variables.Remove(name);
                if (savedMatrices[i].Had) _matrixVariables[name] = savedMatrices[i].Value!;
                else _matrixVariables.Remove(name);
            }
        }
    }

    /// <summary>
    /// Solves for the root of an expression using Newton-Raphson, with a bisection fallback.
    /// Syntax: solve(expression, variable, guess)
    /// </summary>
    private double ParseSolveFunction()
    {
        Advance(); // consume (

        // Save body position
        var bodyStartPos = _position;

        // Skip body to find commas
        var depth = 1;
        while (Current.Type != TokenType.EndOfInput)
        {
            if (Current.Type == TokenType.LParen) depth++;
            else if (Current.Type == TokenType.RParen) depth--;
            if (depth == 0 || (Current.Type == TokenType.Comma && depth == 1)) break;
            Advance();
        }

        if (Current.Type != TokenType.Comma)
            throw new FormulaException("solve: Expected 3 arguments — solve(expression, variable, guess)");
        Advance(); // consume ,

        // Parse variable name
        if (Current.Type != TokenType.Identifier)
            throw new FormulaException("solve: Expected variable name as second argument");
        // The variable name is read before the closure is defined. EvalBody rewinds to the body,
        // so the outer parse position must be restored before and after any use of it.
        var varName = Current.Value;

        // Local evaluator closure for f(x)
        double EvalBody(double x)
        {
            // Set the variable to x and re-evaluate the body
            _variables[varName] = x;
            _position = bodyStartPos;
            return ParseExpression();
        }

        // EvalBody is not called until after the guess is parsed, so the guess is evaluated with
        // the caller's value of the variable.
        Advance(); // consume variable name

        if (Current.Type != TokenType.Comma)
            throw new FormulaException("solve: Expected comma before initial guess");
        Advance(); // consume ,

        // Parse initial guess
        var guess = ParseExpression();

        if (Current.Type != TokenType.RParen)
            throw new FormulaException("solve: Expected ')' after arguments");
        Advance(); // consume )

        var endPos = _position;

        // Save existing variable
        bool hadVar = _variables.TryGetValue(varName, out var prevVal);

        try
        {
            // Newton-Raphson first
            var x = guess;
            // Newton iterations are capped at 100. The derivative is a central
            // difference with h = 1e-8.
            for (var iter = 0; iter < 100; iter++)
            {
                var fx = EvalBody(x);

                if (System.Math.Abs(fx) < 1e-12)
                    return x;

                var h = 1e-8;
                var fxPlus = EvalBody(x + h);
                var fxMinus = EvalBody(x - h);
                var dfdx = (fxPlus - fxMinus) / (2 * h);

                // A flat derivative leaves Newton and falls back to bisection instead of dividing
                // by near zero.
                if (System.Math.Abs(dfdx) < 1e-15)
                    break;

                var x1 = x - fx / dfdx;

                if (System.Math.Abs(x1 - x) < 1e-12)
                    return x1;

                x = x1;
            }

            // Fallback: bisection around guess
            double a = guess - System.Math.Max(System.Math.Abs(guess), 1.0);
            double b = guess + System.Math.Max(System.Math.Abs(guess), 1.0);
            var fa = EvalBody(a);
            var fb = EvalBody(b);

            // Expand bracket
            for (var k = 0; k < 20 && fa * fb > 0; k++)
            {
                a -= System.Math.Max(System.Math.Abs(a), 1.0);
                b += System.Math.Max(System.Math.Abs(b), 1.0);
                fa = EvalBody(a);
                fb = EvalBody(b);
            }

            // Only a sign change is searched for. A root of even multiplicity, such as x^2 at 0,
            // fails unless Newton has already found it.
            if (fa * fb > 0)
                throw new FormulaException($"solve: Could not find root near x={guess}");

            for (var iter = 0; iter < 100; iter++)
            {
                var mid = (a + b) / 2;
                var fMid = EvalBody(mid);

                if (System.Math.Abs(fMid) < 1e-12 || (b - a) / 2 < 1e-12)
                    return mid;

                if (fa * fMid < 0)
                {
                    b = mid;
                    fb = fMid;
                }
                else
                {
                    a = mid;
                    fa = fMid;
                }
            }

            // If the iteration budget runs out, the midpoint of the last bracket is returned
            // without any error.
            return (a + b) / 2;
        }
        finally
        {
            // Restore variable
            if (hadVar) _variables[varName] = prevVal;
            else _variables.Remove(varName);
            _position = endPos;
        }
    }

    /// <summary>
    /// Linear interpolation: linterp(xData, yData, x)
    /// Parses expressions generically to support matrix variables.
    /// </summary>
    private object ParseLinterpFunction()
    {
        Advance(); // consume (

        // xData: read as generic (supports matrix variables)
        var xDataGeneric = ParseExpressionGeneric();

        if (Current.Type != TokenType.Comma)
            throw new FormulaException("linterp: Expected 3 arguments — linterp(xData, yData, x)");
        Advance(); // consume ,

        // yData: read as generic (supports matrix variables)
        var yDataGeneric = ParseExpressionGeneric();

        if (Current.Type != TokenType.Comma)
            throw new FormulaException("linterp: Expected 3 arguments — linterp(xData, yData, x)");
        Advance(); // consume ,

        var xGeneric = ParseExpressionGeneric();
        if (Current.Type != TokenType.RParen)
            throw new FormulaException("linterp: Expected ')' after arguments");
        Advance(); // consume )

        // Extract MatrixValue from xData
        var xMatrix = xDataGeneric as MatrixValue;
        if (xMatrix == null)
            throw new FormulaException("linterp: First argument must be an array");

        // Extract MatrixValue from yData
        var yMatrix = yDataGeneric as MatrixValue;
        if (yMatrix == null)
            throw new FormulaException("linterp: Second argument must be an array");

        // x must be scalar
        double x;
        if (xGeneric is double xd) x = xd;
        else throw new FormulaException("linterp: Third argument must be a scalar value");

        // The length is the longer dimension. For a 2-D matrix, the values come from the first row
        // or first column only, chosen by whether it has a single row.
        var xLen = System.Math.Max(xMatrix.Rows, xMatrix.Columns);
        var yLen = System.Math.Max(yMatrix.Rows, yMatrix.Columns);

        if (xLen != yLen)
            throw new FormulaException($"linterp: xData ({xLen}) and yData ({yLen}) must have same length");

        if (xLen < 2)
            throw new FormulaException("linterp: Arrays must have at least 2 elements");

        // Extract arrays (row-major)
        var xArr = new double[xLen];
        var yArr = new double[yLen];
        for (var i = 0; i < xLen; i++)
        {
            xArr[i] = xMatrix.Rows == 1 ? xMatrix[0, i] : xMatrix[i, 0];
            yArr[i] = yMatrix.Rows == 1 ? yMatrix[0, i] : yMatrix[i, 0];
        }

        // Clamp to range
        if (x <= xArr[0]) return yArr[0];
        if (x >= xArr[xLen - 1]) return yArr[yLen - 1];

        // Find segment and interpolate
        for (var i = 0; i < xLen - 1; i++)
        {
            if (x >= xArr[i] && x <= xArr[i + 1])
            {
                var dx = xArr[i + 1] - xArr[i];
                // Repeated x values give the first y value instead of dividing by zero.
                if (dx == 0) return yArr[i];
                // For example, with x between 0 and 10, y going from 0 to 100 and x = 2.5: t =
                // 0.25, giving 25.
                var t = (x - xArr[i]) / dx;
                return yArr[i] + t * (yArr[i + 1] - yArr[i]);
            }
        }

        return yArr[yLen - 1];
    }

    // ===== Matrix Functions =====

    /// <summary>
    /// range(start, step, end) → row vector from start to end inclusive.
    /// Example: range(0, 0.5, 1) → [0.0, 0.5, 1.0]
    /// </summary>
    private object ParseRangeFunction()
    {
        Advance(); // consume (

        var start = ParseExpression();
        if (Current.Type != TokenType.Comma)
            throw new FormulaException("range: Expected 3 arguments — range(start, step, end)");
        Advance();

        var step = ParseExpression();
        if (Current.Type != TokenType.Comma)
            throw new FormulaException("range: Expected 3 arguments — range(start, step, end)");
        Advance();

        var end = ParseExpression();
        if (Current.Type != TokenType.RParen)
            throw new FormulaException("range: Expected ')' after arguments");
        Advance();

        if (System.Math.Abs(step) < 1e-15)
            throw new FormulaException("range: step cannot be zero");

        // Direction check
        if (step > 0 && start > end)
            throw new FormulaException("range: start > end with positive step");
        if (step < 0 && start < end)
            throw new FormulaException("range: start < end with negative step");

        var values = new List<double>();
        const int MaxRangeElements = 10000; // Limit to 10000 elements

        if (step > 0)
        {
            // The 1e-10·step tolerance keeps the end value in the range despite rounding drift.
            // For example, range(0, 0.1, 1) still includes a last value near 1.
            for (var v = start; v <= end + step * 1e-10; v += step)
            {
                values.Add(v);
                // The check runs after the add, so the range stops at 10001 elements instead of
                // failing. An oversized range is truncated without any error.
                if (values.Count > MaxRangeElements) break;
            }
        }
        else
        {
            for (var v = start; v >= end - System.Math.Abs(step) * 1e-10; v += step)
            {
                values.Add(v);
                if (values.Count > MaxRangeElements) break;
            }
        }

        // Return as row vector
        var result = new MatrixValue(1, values.Count);
        for (var i = 0; i < values.Count; i++)
            result[0, i] = values[i];
        return result;
    }

    /// <summary>
    /// map(funcName, array) → applies a single-argument function to each element.
    /// Example: map(square, [1,2,3]) → [1,4,9]
    /// </summary>
    private object ParseMapFunction()
    {
        Advance(); // consume (

        // First arg must be a function name
        if (Current.Type != TokenType.Identifier)
            throw new FormulaException("map: First argument must be a function name");

        var funcName = Current.Value;
        Advance(); // consume function name

        if (Current.Type != TokenType.Comma)
            throw new FormulaException("map: Expected 2 arguments — map(funcName, array)");
        Advance();

        // Second arg: evaluate as generic (could be matrix)
        var arrayArg = ParseExpressionGeneric();
        if (Current.Type != TokenType.RParen)
            throw new FormulaException("map: Expected ')' after arguments");
        Advance();

        var matrix = arrayArg as MatrixValue;
        if (matrix == null)
            throw new FormulaException("map: Second argument must be an array");

        // Look up function
        if (!_userFunctions.TryGetValue(funcName, out var func))
            throw new FormulaException($"map: Unknown function '{funcName}'");

        var len = System.Math.Max(matrix.Rows, matrix.Columns);
        var result = new MatrixValue(1, len);

        for (var i = 0; i < len; i++)
        {
            var val = matrix.Rows == 1 ? matrix[0, i] : matrix[i, 0];
            var res = CallUserFunction(func.ParamNames, func.Body, new object[] { val });
            // Non-scalar results from the mapped function are stored as 0. The output is always a
            // row vector, even for a column input.
            result[0, i] = res is double d ? d : 0;
        }

        return result;
    }

    /// <summary>
    /// Handles unary matrix functions: transpose, inverse, det, identity, rows, cols, len.
    /// </summary>
    private object ParseMatrixUnaryFunction(string funcName)
    {
        Advance(); // consume (

        if (funcName == "identity")
        {
            // identity(n) — n is a scalar
            var sizeExpr = ParseExpression();
            if (Current.Type != TokenType.RParen)
                throw new FormulaException("identity: Expected ')'");
            Advance();

            var n = (int)System.Math.Round(sizeExpr);
            if (n < 1 || n > 100) throw new FormulaException("identity: Size must be between 1 and 100");
            var result = new MatrixValue(n, n);
            for (var i = 0; i < n; i++) result[i, i] = 1.0;
            return result;
        }

        var argGeneric = ParseExpressionGeneric();
        if (Current.Type != TokenType.RParen)
            throw new FormulaException(funcName + ": Expected ')'");
        Advance();

        var matrix = argGeneric as MatrixValue;
        if (matrix == null)
            throw new FormulaException(funcName + ": Argument must be a matrix");

        switch (funcName)
        {
            case "transpose":
            {
                var result = new MatrixValue(matrix.Columns, matrix.Rows);
                for (var i = 0; i < matrix.Rows; i++)
                    for (var j = 0; j < matrix.Columns; j++)
                        result[j, i] = matrix[i, j];
                return result;
            }
            case "inverse":
            {
                if (matrix.Rows != matrix.Columns) throw new FormulaException("inverse: Matrix must be square");
                // Gauss-Jordan
                var n = matrix.Rows;
                var aug = new double[n, 2 * n];
                for (var i = 0; i < n; i++)
                {
                    for (var j = 0; j < n; j++)
                        aug[i, j] = matrix[i, j];
                    aug[i, i + n] = 1.0;
                }
                // Forward pass with pivoting
                for (var col = 0; col < n; col++)
                {
                    var maxRow = col;
                    for (var row = col + 1; row < n; row++)
                        if (System.Math.Abs(aug[row, col]) > System.Math.Abs(aug[maxRow, col]))
                            maxRow = row;
                    // Partial pivoting picks the largest remaining entry in the column. A pivot
                    // below 1e-14 is reported as singular, which also rejects very small
                    // well-conditioned matrices.
                    if (System.Math.Abs(aug[maxRow, col]) < 1e-14) throw new FormulaException("inverse: Matrix is singular");
                    if (maxRow != col)
                        for (var j = 0; j < 2 * n; j++)
                        {
                            (aug[col, j], aug[maxRow, j]) = (aug[maxRow, j], aug[col, j]);
                        }
                    var pivot = aug[col, col];
                    for (var j = 0; j < 2 * n; j++)
                        aug[col, j] /= pivot;
                    for (var row = 0; row < n; row++)
                    {
                        if (row == col) continue;
                        var fac = aug[row, col];
                        for (var j = 0; j < 2 * n; j++)
                            aug[row, j] -= fac * aug[col, j];
                    }
                }
                var result = new MatrixValue(n, n);
                for (var i = 0; i < n; i++)
                    for (var j = 0; j < n; j++)
                        result[i, j] = aug[i, j + n];
                return result;
            }
            case "det":
            {
                if (matrix.Rows != matrix.Columns) throw new FormulaException("det: Matrix must be square");
                var n = matrix.Rows;
                var a = new double[n, n];
                for (var i = 0; i < n; i++)
                    for (var j = 0; j < n; j++)
                        a[i, j] = matrix[i, j];
                var det = 1.0; // Start with 1 (determinant of identity case)
                for (var col = 0; col < n; col++)
                {
                    var maxRow = col;
                    for (var row = col + 1; row < n; row++)
                        if (System.Math.Abs(a[row, col]) > System.Math.Abs(a[maxRow, col]))
                            maxRow = row;
                    // Elimination with row swaps. Each swap flips the sign, and a near-zero pivot
                    // makes det return 0 instead of throwing. For example, [[1,2],[3,4]] swaps
                    // once, then -1·3·(2-4/3) = -2.
                    if (System.Math.Abs(a[maxRow, col]) < 1e-14) return 0.0;
                    if (maxRow != col)
                    {
                        det *= -1;
                        for (var j = 0; j < n; j++)
                        {
                            (a[col, j], a[maxRow, j]) = (a[maxRow, j], a[col, j]);
                        }
                    }
                    for (var row = col + 1; row < n; row++)
                    {
                        var factor = a[row, col] / a[col, col];
                        for (var j = col; j < n; j++)
                            a[row, j] -= factor * a[col, j];
                    }
                }
                for (var i = 0; i < n; i++)
                    det *= a[i, i]; // Product of diagonal (sign already set from row swaps)
                return det;
            }
            case "rows":
                return (double)matrix.Rows;
            case "cols":
                return (double)matrix.Columns;
            case "len":
                return (double)System.Math.Max(matrix.Rows, matrix.Columns);
            default:
                throw new FormulaException("Unknown matrix function: " + funcName);
        }
    }

    /// <summary>
    /// if(condition, trueValue, falseValue) — returns trueValue if condition != 0, falseValue otherwise.
    /// Evaluates both branches (ternary non-short-circuit).
    /// </summary>
    private object ParseIfFunction()
    {
        Advance(); // consume (
        var condGeneric = ParseExpressionGeneric();
        double cond;
        if (condGeneric is double cd) cond = cd;
        else cond = 0;

        if (Current.Type != TokenType.Comma)
            throw new FormulaException("if: expected 3 arguments — if(condition, trueValue, falseValue)");
        Advance(); // consume ,

        var trueVal = ParseExpressionGeneric();

        if (Current.Type != TokenType.Comma)
            throw new FormulaException("if: expected 3 arguments — if(condition, trueValue, falseValue)");
        Advance(); // consume ,

        var falseVal = ParseExpressionGeneric();

        if (Current.Type != TokenType.RParen)
            throw new FormulaException("Expected ')' after if arguments");
        Advance(); // consume )

        // Both branches are already parsed and evaluated, so side effects such as assignments in
        // either branch always happen. A condition that is not a scalar counts as false.
        return cond != 0 ? trueVal : falseVal;
    }

    /// <summary>
    /// and(a, b), or(a, b), not(a) — logical operators. Returns 1 if true, 0 if false.
    /// </summary>
    private object ParseLogicalFunction(string name)
    {
        Advance(); // consume (

        var aGeneric = ParseExpressionGeneric();
        double a;
        if (aGeneric is double ad) a = ad;
        else a = 0;

        // Logical arguments treat any non-zero scalar as true and any non-scalar as false. Both
        // operands are always evaluated.
        if (name == "not")
        {
            if (Current.Type != TokenType.RParen)
                throw new FormulaException("Expected ')' after not argument");
            Advance();
            return a == 0 ? 1.0 : 0.0;
        }

        if (Current.Type != TokenType.Comma)
            throw new FormulaException(name + ": expected 2 arguments");
        Advance();

        var bGeneric = ParseExpressionGeneric();
        double b;
        if (bGeneric is double bd) b = bd;
        else b = 0;

        if (Current.Type != TokenType.RParen)
            throw new FormulaException("Expected ')' after " + name + " arguments");
        Advance();

        if (name == "and") return (a != 0 && b != 0) ? 1.0 : 0.0;
        return (a != 0 || b != 0) ? 1.0 : 0.0; // or
    }

    /// <summary>
    /// piecewise(val1, cond1, val2, cond2, ..., default) — multi-branch conditional.
    /// Returns val for the first condition that is true.
    /// piecewise(1, x>0, -1, x<0, 0) returns 1, -1, or 0.
    /// </summary>
    private object ParsePiecewiseFunction()
    {
        Advance(); // consume (

        var args = new List<object>();
        if (Current.Type != TokenType.RParen)
        {
            args.Add(ParseExpressionGeneric());
            while (Current.Type == TokenType.Comma)
            {
                Advance();
                args.Add(ParseExpressionGeneric());
            }
        }

        if (Current.Type != TokenType.RParen)
            throw new FormulaException("Expected ')' after piecewise arguments");
        Advance(); // consume )

        if (args.Count == 0)
            throw new FormulaException("piecewise: requires at least one argument");

        // Process pairs: value, condition. Last unpaired = default.
        for (int i = 0; i + 1 < args.Count; i += 2)
        {
            double cond;
            var condArg = args[i + 1];
            if (condArg is double cd) cond = cd;
            else cond = 0;
            if (cond != 0)
                return args[i];
        }

        // If odd number of args, the last is the default
        if (args.Count % 2 == 1)
            return args[args.Count - 1];

        return 0.0;
    }
}
