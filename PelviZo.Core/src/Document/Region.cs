using System.Text.Json.Serialization;
using Math = PelviZo.Core.Math;
using PelviZo.Core.Math.Elements;
using PelviZo.Core.Math.Editor;
using PelviZo.Core.Formula;

namespace PelviZo.Core.Document;

/// <summary>
/// 편집 영역 (수식, 텍스트, 이미지)
/// </summary>
public class Region
{
    /// <summary>
    /// Ids come from a process-wide counter that is not thread-safe. The counter is not saved, so
    /// Ids are unique only within one run and are not stable across loads.
    /// </summary>
    private static int _nextId = 1;

    /// <summary>
    /// 고유 ID (인덱스 변경에 영향 없음, Undo 스냅샷 매칭용)
    /// </summary>
    public int Id { get; } = _nextId++;

    /// <summary>
    /// 영역 유형
    /// </summary>
    public RegionType Type { get; set; } = RegionType.Math;

    /// <summary>
    /// X 위치 (포인트)
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// Y 위치 (포인트)
    /// </summary>
    public double Y { get; set; }

    /// <summary>
    /// 베이스 Y 위치 (포인트) - 자동 정렬용
    /// </summary>
    public double BaseY { get; set; }

    /// <summary>
    /// 시각적 오프셋 (1D 배치 미세조정용, 저장하지 않음)
    /// </summary>
    [JsonIgnore]
    public double VisualOffsetY { get; set; }

    /// <summary>
    /// 영역 너비 (포인트)
    /// </summary>
    public double Width { get; set; } = 200;

    /// <summary>
    /// 영역 높이 (포인트)
    /// </summary>
    public double Height { get; set; } = 30;

    /// <summary>
    /// 이미지 원본 가로세로 비율 (Width / Height)
    /// 리사이즈 시 비율 고정에 사용
    /// </summary>
    public double ImageAspectRatio { get; set; } = 1.0;

    /// <summary>
    /// 원본 콘텐츠 (수식 문자열 또는 텍스트)
    /// </summary>
    public string Content { get; set; } = "";

    /// <summary>
    /// 이미지 데이터 (PNG byte array)
    /// </summary>
    public byte[]? ImageData { get; set; }

    /// <summary>
    /// 이미지 원본 픽셀 너비 (DPI 계산용)
    /// </summary>
    public int ImagePixelWidth { get; set; }

    /// <summary>
    /// 이미지 원본 픽셀 높이
    /// </summary>
    public int ImagePixelHeight { get; set; }

    /// <summary>
    /// 그래프 설정 (GraphRegion 전용)
    /// </summary>
    public GraphSettings? GraphSettings { get; set; }

    /// <summary>
    /// 차트 설정 (ChartRegion 전용)
    /// </summary>
    public ChartSettings? ChartSettings { get; set; }

    /// <summary>
    /// 표 설정 (TableRegion 전용)
    /// </summary>
    public TableSettings? TableSettings { get; set; }

    /// <summary>
    /// 파이썬 코드 설정 (PythonCodeRegion 전용)
    /// </summary>
    public PythonCodeSettings? PythonCodeSettings { get; set; }

    // ==================== 계산 필드 ====================

    /// <summary>
    /// 정의되는 변수명 (예: "qy" from "qy = 4.0 kips/inch")
    /// </summary>
    public string? VariableName { get; set; }

    /// <summary>
    /// 수식 부분 (예: "4.0 kips/inch" from "qy = 4.0 kips/inch")
    /// </summary>
    public string? Expression { get; set; }

    /// <summary>
    /// 계산된 값
    /// </summary>
    public object? Value { get; set; }

    /// <summary>
    /// 계산 결과 단위 (현재 결과, 수식에서 추출 — 읽기 전용)
    /// </summary>
    public string? Unit { get; set; }

    /// <summary>
    /// 사용자 단위 지정 (예: ":= 5 kips = kips" 에서 "kips" — 변상수에서만 사용, 사용자가 직접 입력)
    /// </summary>
    public string? UserUnit { get; set; }

    /// <summary>
    /// 정의식 여부
    /// </summary>
    public bool IsDefinition { get; set; }

    /// <summary>
    /// 평가식 여부 (이미 변수가 정의되어 있어서 평가만 수행)
    /// </summary>
    public bool IsEvaluation { get; set; }

    // AI 산정 시 사용하는 판별검토 필드
    public bool IsPinned { get; set; }           // 사용자 고정 → 절대 자동 변경 불가
    public string? SemanticCategory { get; set; } // "input", "result", "limit", "checkVar" 등
    public string? CheckName { get; set; }        // 검토 이름 (CheckNames 키와 1:1 매칭)
    public string? CheckDemandVar { get; set; }   // 검토 연결 변수: 요구값
    public string? CheckCapacityVar { get; set; } // 검토 연결 변수: 허용값
    public string? CheckRatioVar { get; set; }    // 검토 연결 변수: 검토비

    /// <summary>
    /// 함수 정의 시 함수명 (예: f(x)에서 "f")
    /// </summary>
    public string? FunctionName { get; set; }

    /// <summary>
    /// 함수 정의 시 매개변수 목록 (예: f(x,y)에서 ["x", "y"])
    /// </summary>
    public string[]? FunctionParams { get; set; }

    /// <summary>
    /// 함수 정의식 여부 (f(x) := x^2 등)
    /// </summary>
    public bool IsFunctionDefinition { get; set; }

    /// <summary>
    /// 수식 편집기 (구조적 편집용)
    /// </summary>
    public MathEditor? MathEditor { get; set; }

    /// <summary>
    /// 수식 편집기 모드 사용 여부
    /// </summary>
    public bool UseMathEditor { get; set; }

    /// <summary>
    /// 텍스트 색상 (null이면 페이지 설정 사용)
    /// </summary>
    public MathColor? TextColor { get; set; }

    /// <summary>
    /// 배경 색상 (null이면 투명)
    /// </summary>
    public MathColor? BackgroundColor { get; set; }

    /// <summary>
    /// 페이지 설정 참조 (Value 포맷팅용, JSON 저장 제외)
    /// </summary>
    [JsonIgnore]
    public PageSettings? PageSettingsRef { get; set; }

    /// <summary>
    /// 의존하는 변수 목록 (수식에서 사용하는 변수들, 정의식 자신 제외)
    /// </summary>
    [JsonIgnore]
    public HashSet<string>? ReferencedVariables { get; set; }

    /// <summary>
    /// 선택 여부
    /// </summary>
    public bool IsSelected { get; set; }

    /// <summary>
    /// 편집 중 여부
    /// </summary>
    public bool IsEditing { get; set; }

    /// <summary>
    /// 오류 발생 여부
    /// </summary>
    public bool HasError { get; set; }

    /// <summary>
    /// 오류 메시지
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// 편집 커서 위치
    /// </summary>
    public int CursorPosition { get; set; }

    /// <summary>
    /// 수식 편집기 초기화
    /// </summary>
    public void InitializeMathEditor()
    {
        if (MathEditor == null)
        {
            MathEditor = new MathEditor();
            // Every structural edit writes the serialised expression back into Content, so Content
            // stays the source for ParseContent and for saving.
            MathEditor.OnChanged += () =>
            {
                Content = MathEditor.ToExpression();
            };

            // 기존 Content가 있으면 첫 편집 요소에 넣기
            if (!string.IsNullOrEmpty(Content))
            {
                // Existing text is seeded into the first editable atom, with the cursor placed at
                // its end, so the new editor does not start out empty.
                var firstEditable = MathEditor.Root.GetFirstEditable();
                if (firstEditable is MathAtom atom)
                {
                    atom.Text = Content;
                    atom.CursorPosition = Content.Length;
                }
            }
        }
    }

    /// <summary>
    /// 콘텐츠에서 정의식 파싱 (예: "qy := 4.0 kips/inch" → qy = 4.0 kips/inch)
    /// </summary>
    public void ParseContent()
    {
        HasError = false;
        ErrorMessage = null;

        // Content 문자열에서 정의식 파싱 시도 (최상위 := 만 감지)
        string content = Content.Trim();

        // An empty or whitespace-only region clears every parse flag, so stale definition data
        // from an earlier edit cannot survive.
        if (string.IsNullOrEmpty(content))
        {
            VariableName = null;
            Expression = null;
            IsDefinition = false;
            IsEvaluation = false;
            FunctionName = null;
            FunctionParams = null;
            IsFunctionDefinition = false;
            return;
        }

        // 큰따옴표로 감싸진 텍스트는 평가식에서 제외 (예: "Note": ...)
        if (content.StartsWith("\"") && content.EndsWith("\"") && content.Length >= 2)
        {
            VariableName = null;
            Expression = content;
            IsDefinition = false;
            IsEvaluation = false;
            FunctionName = null;
            FunctionParams = null;
            IsFunctionDefinition = false;
            return;
        }

        // `:=`을 최상위에서만 찾기 (괄호 밖)
        int assignIndex = FindTopLevelAssign(content);
        // Checking for a value greater than zero rejects a leading ":=", which has no variable
        // name; that case falls through to the colon and evaluation checks.
        if (assignIndex > 0)
        {
            VariableName = content.Substring(0, assignIndex).Trim();
            Expression = content.Substring(assignIndex + 2).Trim();
            IsDefinition = true;

            // 평가식 감지: ":= 식 =" 패턴 (끝에 "=" 있으면)
            if (Expression.EndsWith("=") && !Expression.EndsWith(":="))
            {
                string exprWithoutEquals = Expression.Substring(0, Expression.Length - 1).Trim();
                if (!string.IsNullOrEmpty(exprWithoutEquals))
                {
                    Expression = exprWithoutEquals;
                    IsEvaluation = true;
                }
                else
                {
                    IsEvaluation = false;
                }
            }
            else
            {
                IsEvaluation = false;
            }

            // 함수 정의식 파싱
            TryParseFunctionDefinition(VariableName);
            return;
        }

        // 단일 콜론(:) 정의식도 인식: "qy : 4.0 kips/inch" → qy := 4.0 kips/inch
        // := 이 아닌 하나의 콜론 — 최상위에서 찾기 (괄호 밖)
        int colonIndex = FindTopLevelColon(content);
        // This accepts a single colon only when it is not directly followed by "=", so "a:=" is
        // never split here.
        if (colonIndex > 0 && (colonIndex + 1 >= content.Length || content[colonIndex + 1] != '='))
        {
            VariableName = content.Substring(0, colonIndex).Trim();
            Expression = content.Substring(colonIndex + 1).Trim();
            IsDefinition = true;
            IsEvaluation = false;
            // Content is rewritten in place to the ":=" form. A second parse therefore takes the
            // ":=" branch and gives the same result.
            Content = VariableName + " := " + Expression;  // := 로 정규화
            TryParseFunctionDefinition(VariableName);
            return;
        }

        // 정의식이 아닌 경우
        FunctionName = null;
        FunctionParams = null;
        IsFunctionDefinition = false;

        // 평가식 감지: "식 =" 패턴 (끝에 "=" 있으면)
        if (content.EndsWith("=") && !content.EndsWith(":="))
        {
            string exprWithoutEquals = content.Substring(0, content.Length - 1).Trim();
            if (!string.IsNullOrEmpty(exprWithoutEquals))
            {
                VariableName = null;
                Expression = exprWithoutEquals;
                IsDefinition = false;
                IsEvaluation = true;
                return;
            }
        }

        IsEvaluation = false;
        VariableName = null;
        Expression = content;
        IsDefinition = false;
    }

    /// <summary>
    /// 괄호 밖에서 := 찾기
    /// </summary>
    private static int FindTopLevelAssign(string content)
    {
        int parenDepth = 0;
        // The loop stops one character early so that content[i + 1] is always in range.
        for (int i = 0; i < content.Length - 1; i++)
        {
            char c = content[i];
            if (c == '(' || c == '[')
            {
                parenDepth++;
            }
            else if (c == ')' || c == ']')
            {
                // A stray closing bracket makes the depth negative, and after that no ":" is
                // treated as top-level.
                parenDepth--;
            }
            else if (parenDepth == 0 && c == ':' && content[i + 1] == '=')
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// 괄호 밖 최상위에서 단일 콜론(:) 찾기 (:= 제외는 호출측에서 처리)
    /// </summary>
    private static int FindTopLevelColon(string content)
    {
        int parenDepth = 0;
        for (int i = 0; i < content.Length; i++)
        {
            char c = content[i];
            if (c == '(' || c == '[')
            {
                parenDepth++;
            }
            else if (c == ')' || c == ']')
            {
                parenDepth--;
            }
            else if (parenDepth == 0 && c == ':')
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// 함수 정의식 파싱 (예: f(x) := x^2 또는 f(x,y) := x^2+y)
    /// </summary>
    private void TryParseFunctionDefinition(string varName)
    {
        FunctionName = null;
        FunctionParams = null;
        IsFunctionDefinition = false;

        if (string.IsNullOrEmpty(varName))
            return;

        // A name followed by parentheses, such as "f(x, y)", counts as a function only if it has a
        // nonempty name before "(", ends with ")", and has a comma-separated list of valid
        // identifiers. Otherwise the definition remains a plain variable definition.
        int openParen = varName.IndexOf('(');
        if (openParen <= 0)
            return;
        if (!varName.EndsWith(")"))
            return;

        string name = varName.Substring(0, openParen).Trim();
        if (!IsValidIdentifier(name))
            return;

        // This takes the text between the first "(" and the final ")". For "f(x,y)", openParen is
        // 1 and the length is 6 - 1 - 2 = 3, which gives "x,y".
        string paramsPart = varName.Substring(openParen + 1, varName.Length - openParen - 2).Trim();
        if (string.IsNullOrEmpty(paramsPart))
            return;

        var parms = paramsPart.Split(',').Select(p => p.Trim()).ToArray();
        if (parms.Any(p => !IsValidIdentifier(p)))
            return;

        FunctionName = name;
        FunctionParams = parms;
        IsFunctionDefinition = true;
    }

    /// <summary>
    /// 유효한 식별자 검증 (예: "x", "q_y", "abc123")
    /// </summary>
    private bool IsValidIdentifier(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // char.IsLetter accepts any Unicode letter, so names such as Greek or Hangul identifiers
        // are valid.
        if (!char.IsLetter(name[0]) && name[0] != '_') return false;
        return name.All(c => char.IsLetterOrDigit(c) || c == '_');
    }

    /// <summary>
    /// 표시 텍스트 반환 (MathEditor 또는 Content 기반)
    /// </summary>
    public string GetDisplayText()
    {
        // 오류 상태
        if (HasError)
            return (MathEditor?.ToDisplayText() ?? Content) + "  [Error: " + ErrorMessage + "]";

        // 정상 평가: MathEditor 구조 기반 표시
        if (MathEditor != null)
        {
            string mathText = MathEditor.ToDisplayText();

            // 수식 텍스트는 원본 표시
            if (Value is string && !IsEvaluation)
                return mathText;

            // MathEditor가 ":" 또는 ":=" 를 포함!
            if (IsDefinition)
            {
                // ":" (또는 ":=") 기준으로 displayExpr 추출
                int colonIdx = mathText.IndexOf(':');
                if (colonIdx >= 0)
                {
                    string varPart = mathText.Substring(0, colonIdx);
                    string rest = mathText.Substring(colonIdx + 1);
                    if (rest.StartsWith("="))
                        rest = rest.Substring(1);

                    // 평가 포함 정의식: qy := Qy/L*12 = 2.67
                    if (IsEvaluation && Value != null)
                    {
                        // Any trailing "=" left over from the evaluation syntax is stripped, so
                        // the value appears after exactly one " = ".
                        string cleanedExpr = rest.TrimStart().TrimEnd().TrimEnd('=').TrimEnd();
                        string unitSuffix = string.IsNullOrEmpty(Unit) ? "" : " " + Unit;
                        return $"{varPart} := {cleanedExpr} = {FormatValue(Value)}{unitSuffix}";
                    }
                    else
                    {
                        return varPart + " := " + rest.TrimStart();
                    }
                }
                // 콜론 없는 경우 (예: x = 5)
                return mathText;
            }

            // 평가식: 표시 끝의 "=" 제거 후 + " = " + 값 + Unit
            if (IsEvaluation && Value != null)
            {
                string cleanedMathText = mathText.TrimEnd().TrimEnd('=').TrimEnd();
                string unitSuffix = string.IsNullOrEmpty(Unit) ? "" : " " + Unit;
                return cleanedMathText + " = " + FormatValue(Value) + unitSuffix;
            }
            return mathText;
        }

        // 폴백: 기존 문자열 기반 (MathEditor가 null인 경우)
        string? displayExpr = Expression;

        // 정의식: 변수 := 수식
        if (IsDefinition)
        {
            string valueSuffix = IsEvaluation && Value != null ? " = " + FormatValue(Value) + (string.IsNullOrEmpty(Unit) ? "" : " " + Unit) : "";
            return VariableName + " := " + displayExpr + valueSuffix;
        }

        // 평가식: 수식 = 값 (Unit 포함)
        if (IsEvaluation && !string.IsNullOrEmpty(displayExpr) && Value != null)
        {
            string cleanedExpr = displayExpr.TrimEnd().TrimEnd('=').TrimEnd();
            string unitSuffix = string.IsNullOrEmpty(Unit) ? "" : " " + Unit;
            return cleanedExpr + " = " + FormatValue(Value) + unitSuffix;
        }

        return displayExpr ?? Content;
    }

    /// <summary>
    /// 표시수식 반환
    /// </summary>
    private string? GetDisplayExpression()
    {
        // MathEditor에서 표시수식 추출
        if (MathEditor != null)
            return MathEditor.ToDisplayText();
        // 폴백: 문자열 파싱
        return Expression;
    }

    /// <summary>
    /// 편집용 텍스트 반환
    /// </summary>
    public string GetEditText() => Content;

    /// <summary>
    /// 값 포맷팅
    /// </summary>
    private string FormatValue(object? value)
    {
        if (value == null) return "?";

        // PageSettings에서 포맷 설정 가져오기
        if (value is double d)
        {
            // When no page settings are attached, the same defaults as PageSettings are used: Auto
            // mode with 2 decimal places.
            var mode = PageSettingsRef?.NumberFormat ?? NumberFormatMode.Auto;
            int decimalPlaces = PageSettingsRef?.DecimalPlaces ?? 2;
            return PageSettings.FormatNumber(d, mode, decimalPlaces);
        }

        if (value is PelviZo.Core.Formula.MatrixValue mv)
        {
            var mode = PageSettingsRef?.NumberFormat ?? NumberFormatMode.Auto;
            int decimalPlaces = PageSettingsRef?.DecimalPlaces ?? 2;
            return mv.ToString(mode, decimalPlaces);
        }

        return value.ToString() ?? "?";
    }

    /// <summary>
    /// MathEditor에서 참조하는 변수 추출
    /// </summary>
    public HashSet<string> ExtractReferencedVariables()
    {
        var result = new HashSet<string>();

        if (MathEditor?.Root == null)
            return result;

        var parent = MathEditor.Root;
        bool hasAssignOperator = false;
        bool afterAssign = false;

        // 먼저 := (또는 :) 연산자가 있는지 확인
        foreach (var child in parent.Children)
        {
            if (child is MathOperator mathOp && mathOp.Type == OperatorType.Assign)
            {
                hasAssignOperator = true;
                afterAssign = true;
                continue;
            }

            if (afterAssign)
            {
                CollectVariablesRecursive(child, result);
            }
        }

        // := 이 없으면 전체 요소에서 수집
        if (!hasAssignOperator)
        {
            foreach (var child in parent.Children)
            {
                CollectVariablesRecursive(child, result);
            }
        }

        // 정의 변수 자체는 제외
        if (hasAssignOperator && !string.IsNullOrEmpty(VariableName))
            result.Remove(VariableName);
        // A function's own name and its parameters are not references to variables.
        if (hasAssignOperator && IsFunctionDefinition)
        {
            result.Remove(FunctionName!);
            result.ExceptWith(FunctionParams!);
        }

        return result;
    }

    /// <summary>
    /// 요소 내에서 변수 수집 (재귀)
    /// </summary>
    private static void CollectVariablesRecursive(MathElement element, HashSet<string> result)
    {
        if (element is MathSubscript subscript)
        {
            // 아래첨자 표현식 (V_base 등)은 하나의 변수로 처리
            string expr = subscript.ToExpression();
            if (!string.IsNullOrEmpty(expr) && expr.Length > 0 && char.IsLetter(expr[0]))
                result.Add(expr);
            return;
        }
        else if (element is MathVariable variable)
        {
            if (!string.IsNullOrEmpty(variable.Text))
                result.Add(variable.Text);
        }
        else if (element is MathPlaceholder ph)
        {
            // Placeholder text is collected only when it starts with a letter, so numbers typed
            // into a placeholder are not treated as variables.
            if (!ph.IsEmpty && char.IsLetter(ph.Text[0]))
                result.Add(ph.Text);
        }

        // 하위 요소 순회 (MathContainer만)
        if (element is MathContainer container)
        {
            foreach (var child in container.Children)
            {
                CollectVariablesRecursive(child, result);
            }
        }
    }
}
