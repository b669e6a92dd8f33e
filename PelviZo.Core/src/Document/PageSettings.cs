namespace PelviZo.Core.Document;

/// <summary>
/// 페이지 설정
/// </summary>
public class PageSettings
{
    /// <summary>
    /// 용지 크기
    /// </summary>
    public PaperSize PaperSize { get; set; } = PaperSize.A4;

    /// <summary>
    /// 페이지 방향
    /// </summary>
    public PageOrientation Orientation { get; set; } = PageOrientation.Portrait;

    /// <summary>
    /// 상단 여백 (포인트)
    /// </summary>
    public double MarginTop { get; set; } = 90;

    /// <summary>
    /// 하단 여백 (포인트)
    /// </summary>
    public double MarginBottom { get; set; } = 90;

    /// <summary>
    /// 좌측 여백 (포인트)
    /// </summary>
    public double MarginLeft { get; set; } = 50;

    /// <summary>
    /// 우측 여백 (포인트)
    /// </summary>
    public double MarginRight { get; set; } = 50;

    /// <summary>
    /// 그리드 간격 (포인트)
    /// </summary>
    public double GridSpacing { get; set; } = 25;

    /// <summary>
    /// 주요 그리드 선 간격 (n칸 마다 굵은 선)
    /// </summary>
    public int MajorGridFrequency { get; set; } = 5;

    /// <summary>
    /// 줄 간격 (포인트) - 자동 위치선 간격
    /// </summary>
    public double LineSpacing { get; set; } = 20;

    /// <summary>
    /// 기본 폰트 크기 (포인트)
    /// </summary>
    public double FontSize { get; set; } = 20;

    /// <summary>
    /// 기본 영역 높이 (FontSize * 1.5)
    /// </summary>
    public double DefaultRegionHeight => FontSize * 1.5;

    /// <summary>
    /// 줄 간격 (Line Spacing + Default Region Height)
    /// </summary>
    public double LineHeight => DefaultRegionHeight + LineSpacing;

    /// <summary>
    /// 기본 텍스트 색상
    /// </summary>
    public Math.Elements.MathColor DefaultTextColor { get; set; } = Math.Elements.MathColor.Black;

    /// <summary>
    /// 기본 수식 색상
    /// </summary>
    public Math.Elements.MathColor DefaultFormulaColor { get; set; } = Math.Elements.MathColor.Black;

    /// <summary>
    /// 소수점 이하 자릿수 (수치 표시)
    /// </summary>
    public int DecimalPlaces { get; set; } = 2;

    /// <summary>
    /// 머리글 설정
    /// </summary>
    public HeaderFooterContent Header { get; set; } = new HeaderFooterContent
    {
        LeftText = "(주)예시회사",
        RightText = "We provide better solutions."
    };

    /// <summary>
    /// 바닥글 설정
    /// </summary>
    public HeaderFooterContent Footer { get; set; } = new HeaderFooterContent
    {
        LeftText = "(00)000-0000  info@company.example",
        CenterText = "{page}/{pages}",
        RightText = "서울 예시구 예시로 1길1 1층"
    };

    /// <summary>
    /// 용지 크기 (mm) - 커스텀 시
    /// </summary>
    public double CustomWidthMm { get; set; } = 210;  // A4
    public double CustomHeightMm { get; set; } = 297;

    /// <summary>
    /// 페이지 간격 (포인트) - 이중 선을 위한 간격
    /// </summary>
    public double PageGap { get; set; } = 40;

    /// <summary>
    /// 숫자 포맷 모드
    /// </summary>
    public NumberFormatMode NumberFormat { get; set; } = NumberFormatMode.Auto;

    /// <summary>
    /// 페이지 너비 (포인트) - 1mm = 5pt (10mm = 50pt)
    /// </summary>
    public double PageWidth
    {
        get
        {
            var (width, height) = GetPaperSizeMm();
            // Pages are measured at 5 points per millimetre, so portrait A4 is 210 × 5 = 1050 wide
            // and 297 × 5 = 1485 high; landscape swaps the two sides.
            return (Orientation == PageOrientation.Portrait ? width : height) * 5;
        }
    }

    /// <summary>
    /// 페이지 높이 (포인트) - 1mm = 5pt
    /// </summary>
    public double PageHeight
    {
        get
        {
            var (width, height) = GetPaperSizeMm();
            // Uses the same 5-points-per-millimetre scale as PageWidth, with width and height
            // swapped in landscape.
            return (Orientation == PageOrientation.Portrait ? height : width) * 5;
        }
    }

    /// <summary>
    /// 용지 크기를 mm 단위로 반환 (국제 표준)
    /// </summary>
    private (double Width, double Height) GetPaperSizeMm()
    {
        // Any paper size not listed here falls back to A4. The custom width and height are used
        // only when PaperSize is Custom.
        return PaperSize switch
        {
            PaperSize.A4 => (210, 297),
            PaperSize.A3 => (297, 420),
            PaperSize.Letter => (215.9, 279.4),    // 8.5 × 11 inch
            PaperSize.Legal => (215.9, 355.6),     // 8.5 × 14 inch
            PaperSize.Custom => (CustomWidthMm, CustomHeightMm),
            _ => (210, 297)
        };
    }

    /// <summary>
    /// 콘텐츠 영역 너비 (포인트)
    /// </summary>
    public double ContentWidth => PageWidth - MarginLeft - MarginRight;

    /// <summary>
    /// 콘텐츠 영역 높이 (포인트)
    /// </summary>
    public double ContentHeight => PageHeight - MarginTop - MarginBottom;

    // ==================== 숫자 포맷 ====================

    /// <summary>
    /// 숫자를 설정에 따라 포맷
    /// </summary>
    public static string FormatNumber(double d, NumberFormatMode mode = NumberFormatMode.Auto, int decimalPlaces = 2)
    {
        if (double.IsInfinity(d))
            return d > 0 ? "∞" : "-∞";
        if (double.IsNaN(d))
            return "NaN";

        // 정수는 정수로 표시
        if (System.Math.Abs(d - System.Math.Round(d)) < 1e-10 && System.Math.Abs(d) < 1e15)
            return ((long)System.Math.Round(d)).ToString();

        // Whole numbers below 1e15 have already returned as integers, so every mode below only
        // ever sees fractional or very large values.
        switch (mode)
        {
            case NumberFormatMode.Fixed:
                return d.ToString($"F{decimalPlaces}");

            case NumberFormatMode.Scientific:
                return FormatScientific(d, decimalPlaces);

            case NumberFormatMode.Auto:
            default:
                double absValue = System.Math.Abs(d);

                // 15자리 이상 또는 반올림 시 0이 되면 지수 표기
                if (absValue >= 1e15)
                    return FormatScientific(d, decimalPlaces);

                // This is the smallest magnitude that still shows a nonzero digit at the chosen
                // precision. With 2 places the threshold is 0.005, and 0.004 would print as "0.00"
                // under a plain fixed format.
                double threshold = 0.5 * System.Math.Pow(10, -decimalPlaces);
                if (absValue >= threshold)
                    return d.ToString($"F{decimalPlaces}");

                // 소수점 이하 유효숫자 자리수 계산
                int log10Abs = (int)System.Math.Floor(System.Math.Log10(absValue));
                // This keeps decimalPlaces significant digits for tiny values. For 0.000123 with 2
                // places, floor(log10) is -4, so -(-4) + 1 = 5 decimals and the result is
                // "0.00012".
                int requiredDecimals = -log10Abs + (decimalPlaces - 1);

                // fallback 방지: 15자리 이상이면 지수 표기
                if (requiredDecimals > 15)
                    return FormatScientific(d, decimalPlaces);

                // Only values below the threshold reach this line, and d is nonzero because
                // integers such as 0 returned earlier, so Log10 receives a positive number.
                return d.ToString($"F{requiredDecimals}");
        }
    }

    /// <summary>
    /// 지수 표기로 포맷 (예: 5.18×10⁻⁴²)
    /// </summary>
    private static string FormatScientific(double d, int decimalPlaces)
    {
        if (d == 0) return "0";

        // 유효숫자 자리수 계산 (decimalPlaces + 1 = 유효숫자 포함)
        int significantDigits = decimalPlaces + 1;
        // With G formatting, .NET uses E notation when the exponent is too large or too small for
        // the requested digit count; otherwise it returns a plain number, which is handled by the
        // branch below.
        string formatted = d.ToString($"G{significantDigits}");

        // 이미 지수 표기면 변환
        if (formatted.Contains('E'))
            return ConvertENotation(formatted);

        // 아직 완전히 표기된 숫자(15자리 이하)인 경우 수동 변환
        // The exponent is taken from the rounded value, so 9.999 with 2 places, which rounds to 10,
        // gives exp 1 and prints 1.00×10¹ rather than 10.00×10⁰.
        int exp = (int)System.Math.Floor(System.Math.Log10(System.Math.Abs(double.Parse(formatted))));
        // The mantissa is d divided by 10^exp, which prints in the range [1, 10). For 123.45 this
        // gives exp 2 and a mantissa of 1.2345.
        double mantissa = d / System.Math.Pow(10, exp);
        return $"{mantissa.ToString($"F{decimalPlaces}")}×10{ToSuperscript(exp)}";
    }

    /// <summary>
    /// E 표기를 ×10^n 형식으로 변환
    /// </summary>
    private static string ConvertENotation(string formatted)
    {
        int ePos = formatted.IndexOf('E');
        string mantissa = formatted.Substring(0, ePos);
        // The exponent after 'E' carries its own sign, for example "E-42", and int.Parse accepts
        // both "+" and "-".
        int exp = int.Parse(formatted.Substring(ePos + 1));
        return $"{mantissa}×10{ToSuperscript(exp)}";
    }

    /// <summary>
    /// 숫자를 유니코드 위첨자로 변환 (예: -42 → ⁻⁴²)
    /// </summary>
    private static string ToSuperscript(int n)
    {
        string sign = n < 0 ? "⁻" : "";
        // For int.MinValue, Math.Abs throws an OverflowException. Exponents of a double stay near
        // ±308, far from that limit.
        int absN = System.Math.Abs(n);

        // 위첨자 숫자 매핑: ⁰¹²³⁴⁵⁶⁷⁸⁹
        string superDigits = "⁰¹²³⁴⁵⁶⁷⁸⁹";
        string result = sign;

        foreach (char c in absN.ToString())
        {
            // The offset c - '0' indexes the digit table. This only works because absN.ToString()
            // yields ASCII digits 0–9.
            result += superDigits[c - '0'];
        }
        return result;
    }

    /// <summary>
    /// 숫자를 설정에 따라 포맷 (인스턴스 메서드)
    /// </summary>
    public string FormatValue(object? value)
    {
        if (value == null) return "?";
        if (value is double d) return FormatNumber(d, NumberFormat, DecimalPlaces);
        // Non-double values such as strings and matrices fall back to ToString, so the page number
        // format is not applied to them.
        return value.ToString() ?? "?";
    }
}

/// <summary>
/// 파이썬 코드 실행 영역 설정
/// </summary>
public class PythonCodeSettings
{
    /// <summary>
    /// 사용자 자연어 프롬프트 (AI에 전달할 요청)
    /// </summary>
    public string UserPrompt { get; set; } = "";

    /// <summary>
    /// 생성된 파이썬 코드
    /// </summary>
    public string PythonCode { get; set; } = "";

    /// <summary>
    /// 입력 변수 목록 (변수명)
    /// </summary>
    public List<string> InputVariables { get; set; } = new();

    /// <summary>
    /// 출력 변수 목록 (변수명)
    /// </summary>
    public List<string> OutputVariables { get; set; } = new();

    /// <summary>
    /// 실행 모드
    /// </summary>
    public PythonExecutionMode ExecutionMode { get; set; } = PythonExecutionMode.PythonCode;

    /// <summary>
    /// 파이썬 실행 경로 (비어있으면 시스템 기본)
    /// </summary>
    public string PythonPath { get; set; } = "";

    /// <summary>
    /// 마지막 실행 SVG 결과 (Graph 영역에서 사용)
    /// </summary>
    public string? LastSvgContent { get; set; }

    /// <summary>
    /// 마지막 실행 결과 JSON (변수 값들)
    /// </summary>
    public string? LastResultsJson { get; set; }

    /// <summary>
    /// 마지막 실행 결과 (변수 값들)
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Dictionary<string, object?>? LastResults { get; set; }

    /// <summary>
    /// 마지막 실행 오류 메시지
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? LastError { get; set; }

    /// <summary>
    /// 영역 접힘 상태 (기본값: true = 접힘, 코드/프롬프트 숨김)
    /// </summary>
    public bool IsCollapsed { get; set; } = true;

    /// <summary>
    /// 연결된 GraphRegion의 Id (-1이면 없음)
    /// AI 프롬프트 전송 시 PythonCodeRegion + GraphRegion 쌍을 하나의 단위로 전송
    /// </summary>
    public int LinkedGraphRegionId { get; set; } = -1;

    /// <summary>
    /// 설정 복제
    /// </summary>
    public PythonCodeSettings Clone()
    {
        // Only persisted state is copied. LastResults and LastError are JSON-ignored runtime
        // values, so the clone starts with both of them null.
        return new PythonCodeSettings
        {
            UserPrompt = UserPrompt,
            PythonCode = PythonCode,
            InputVariables = new List<string>(InputVariables),
            OutputVariables = new List<string>(OutputVariables),
            ExecutionMode = ExecutionMode,
            PythonPath = PythonPath,
            IsCollapsed = IsCollapsed,
            LastSvgContent = LastSvgContent,
            LastResultsJson = LastResultsJson,
            LinkedGraphRegionId = LinkedGraphRegionId
        };
    }
}
