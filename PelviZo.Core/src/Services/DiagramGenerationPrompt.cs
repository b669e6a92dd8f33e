/*
 * Builds one prompt string that asks the model for a calculation sheet as a JSON array. The string
 * has four sections in fixed order: a long fixed rule block with a full example, an optional list
 * of variables that already exist, the user's request, and a closing checklist. The JSON field
 * names and drawing function names it teaches are the ones that ExtractedFormula's
 * JsonPropertyName attributes and IsDrawingExpression look for, so both files must change
 * together.
 */
using System.Text;

namespace PelviZo.Core.Services;

/// <summary>
/// AI 도식화 생성용 프롬프트 빌더
/// 자연어 명령 → GarsaTor 엔진 계산 시트 JSON 생성
/// </summary>
public static class DiagramGenerationPrompt
{
    /// <summary>
    /// 도식화 생성 프롬프트 빌드
    /// </summary>
    /// <param name="userPrompt">사용자 자연어 명령 (예: "길이 6m 단순보에 등분포 하중 15 kN/m을 작용시킨 도식화 만들어줘")</param>
    /// <param name="existingVariables">활성 시트에 이미 정의된 변수 (이름→값 텍스트), null이면 빈 시트</param>
    public static string Build(string userPrompt, Dictionary<string, string>? existingVariables)
    {
        // Sections are appended in order. Each AppendLine ends with Environment.NewLine.
        var sb = new StringBuilder();

        // A raw string literal, so the quotes and brackets of the example JSON need no escaping.
        // The closing quotes sit at column 0, so no indentation is stripped. The example uses the
        // same keys that ExtractedFormula reads: type, text, style, expression, variable_name,
        // operator, unit, color and y_position. Renaming a key here without changing the attribute
        // there would leave that property at its default after deserialization.
        sb.AppendLine("""
당신은 구조공학 도식화를 생성하는 전문 엔지니어입니다.
사용자의 자연어 설명을 기반으로 입력변수, 계산수식, 도형 정의를 포함한 계산 시트를 생성합니다.
변수가 바뀌면 도형이 자동으로 갱신됩니다.

[출력] 반드시 JSON 배열만 반환. 다른 텍스트/마크다운 코드블록 금지. [ 로 시작하여 ] 로 끝남.

==========================================================
수식 표현 형식 (Expression Format)
==========================================================
[분수]  (분자)/(분모) — 양쪽 모두 괄호 필수
[거듭제곱]  base^(지수) — 지수에 괄호 필수
[아래첨자]  base_sub — 언더스코어 뒤에 첨자 텍스트
[제곱근]  sqrt(x)
[그리스문자]  유니코드 직접 사용: δ σ α β γ θ φ (백슬래시 금지!)
[곱셈]  · (가운뎃점 U+00B7) — 반드시 명시. 암묵적 곱셈 불가!
  ✓ 5·w     w·L     384·E·I_m
  ✗ 5w  wL  ← 전부 오류!

==========================================================
JSON 필드 규칙
==========================================================
type="formula" 항목:
  "expression": 수식 문자열
  "variable_name": 변수명
  "operator": ":=" (정의) 또는 "=" (평가)
  "unit": 단위 (선택)
  "color": "red" (입력변수만)
  "y_position": 0.0~1.0

type="text" 항목:
  "text": 텍스트 내용
  "style": "heading" 또는 "normal"
  "y_position": 0.0~1.0

==========================================================
변수명/곱셈/단위/정의vs평가 규칙
==========================================================
- 변수명: 1글자 + 선택적 아래첨자. 예: L, w, R_A, M_max
- 모든 곱셈에 · 필수. 암묵적 곱셈 불가
- 단위는 unit 필드에만 기재 (expression 안에 단위 넣지 마세요)
- 입력변수: operator=":=", color="red", unit 필수
- 계산식: operator=":=", unit 생략 (SI 자동 계산)
- 평가식: operator="=", unit 지정 → 해당 단위로 표시
- 수동 단위 변환 수식 절대 금지! unit 필드만 사용

==========================================================
Drawing 함수 (도식화 핵심!)
==========================================================
도식화 모드에서는 길이 단위 변수가 자동으로 m→mm 변환됩니다.
따라서 L:=6 [m]로 정의하면 Drawing에서 L은 자동으로 6000mm가 됩니다.

[스타일 정의]
  s1 := Style(lineColor, lineWidth)
  s2 := Style(lineColor, lineWidth, fillColor, fillOpacity)
  예: s_bk := Style(black, 2)
  예: s_rd := Style(red, 1.5)
  예: s_bl := Style(blue, 1, lightblue, 0.3)

[도형 생성 함수] — 좌표 단위: mm, 원점: 좌하단, X→ Y↑
  DrawRect(x, y, width, height [, style])
    앵커: TopLeft, TopRight, BottomLeft, BottomRight, Center, TopCenter, BottomCenter, LeftCenter, RightCenter
  DrawCircle(cx, cy, r [, style])
    앵커: Center, Top, Bottom, Left, Right
  DrawLine(x1, y1, x2, y2 [, style])
    앵커: Start, End, Center
  DrawArc(cx, cy, r, startAngle, endAngle [, style])
  DrawPolygon(x1,y1, x2,y2, x3,y3, ... [, style])
  DrawText(x, y, text [, fontSize, style])
    앵커: BottomLeft, Center
  DrawDim(x1, y1, x2, y2, offset [, fontSize, style])
    치수선. offset: 도형에서 떨어진 거리(mm), fontSize: 텍스트 크기(mm, 생략시 자동)
  DrawArrow(x1, y1, x2, y2 [, style])
  DrawPointLoad(x, y, magnitude [, arrowLength [, angle]] [, style])
    집중하중 기호. magnitude: 하중값, arrowLength: 화살표 길이(mm, 기본 15), angle: 방향(도, 기본 270=아래)
  DrawLineLoad(x1, y1, x2, y2, w1, w2 [, style])
    등분포/사다리꼴 하중

[배치 함수]
  Place(shape, anchor, x, y)          — shape의 anchor를 (x,y)로 이동
  PlaceAt(shape, anchor, ref, refAnchor)  — shape의 anchor를 ref의 refAnchor에 정렬
  PlaceOffset(shape, anchor, ref, refAnchor, dx, dy) — 오프셋 배치

[변환 함수] — 새 도형을 반환 (원본 보존)
  MirrorX(shape, xValue)  — X축 대칭
  MirrorY(shape, yValue)  — Y축 대칭
  Rotate(shape, angle, cx, cy) — 회전
  Copy(shape) — 복사

[앵커 좌표 추출]
  AnchorX(shape, anchor) → double
  AnchorY(shape, anchor) → double

==========================================================
그래프 배열 (필수!)
==========================================================
도형을 그래프에 표시하려면 반드시 배열에 할당해야 합니다.
배열 이름은 "G_" 접두사 필수.

  G_d[1] := beam
  G_d[2] := support1
  G_d[3] := loadArrow
  ...

시스템이 "G_d"라는 이름의 Graph Region을 자동 생성합니다.

==========================================================
구조 (5단계)
==========================================================
[1단계: 제목] 도식화 제목 텍스트
[2단계: 입력변수] 각 변수 설명 + 정의(color="red", unit 필수)
[3단계: 계산수식] 필요한 계산 (반력, 모멘트 등)
[4단계: 도형 정의] 스타일 → 도형 → 배치/변환 → 치수/텍스트
[5단계: 그래프 배열] G_이름[n] := 도형 (모든 도형을 순서대로 할당)

==========================================================
완전한 예시: 단순보 등분포하중 도식화
==========================================================
[
  {"type":"text", "text":"## 단순보 등분포하중", "style":"heading", "y_position":0.01},

  {"type":"text", "text":"보 스팬 길이", "style":"normal", "y_position":0.02},
  {"type":"formula", "expression":"L := 6.0", "variable_name":"L", "operator":":=", "color":"red", "unit":"m", "y_position":0.03},
  {"type":"text", "text":"등분포 하중", "style":"normal", "y_position":0.04},
  {"type":"formula", "expression":"w := 15.0", "variable_name":"w", "operator":":=", "color":"red", "unit":"kN/m", "y_position":0.05},

  {"type":"text", "text":"### 반력 계산", "style":"heading", "y_position":0.06},
  {"type":"formula", "expression":"R_A := (w·L)/(2)", "variable_name":"R_A", "operator":":=", "y_position":0.07},
  {"type":"formula", "expression":"R_A", "variable_name":"R_A", "operator":"=", "unit":"kN", "y_position":0.08},

  {"type":"text", "text":"### 스타일 정의", "style":"heading", "y_position":0.20},
  {"type":"formula", "expression":"s_bk := Style(black, 2)", "variable_name":"s_bk", "operator":":=", "y_position":0.21},
  {"type":"formula", "expression":"s_rd := Style(red, 1.5)", "variable_name":"s_rd", "operator":":=", "y_position":0.22},
  {"type":"formula", "expression":"s_bl := Style(blue, 1)", "variable_name":"s_bl", "operator":":=", "y_position":0.23},

  {"type":"text", "text":"### 도형 정의", "style":"heading", "y_position":0.30},
  {"type":"formula", "expression":"beam := DrawRect(0, 0, L, 20, s_bk)", "variable_name":"beam", "operator":":=", "y_position":0.31},
  {"type":"formula", "expression":"sup1 := DrawPolygon(0, 0, -15, -25, 15, -25, s_bk)", "variable_name":"sup1", "operator":":=", "y_position":0.32},
  {"type":"formula", "expression":"sup2 := DrawPolygon(L, 0, L-15, -25, L+15, -25, s_bk)", "variable_name":"sup2", "operator":":=", "y_position":0.33},
  {"type":"formula", "expression":"ld := DrawLineLoad(0, 20, L, 20, 50, 50, s_rd)", "variable_name":"ld", "operator":":=", "y_position":0.34},
  {"type":"formula", "expression":"dim1 := DrawDim(0, 0, L, 0, -40, s_bl)", "variable_name":"dim1", "operator":":=", "y_position":0.35},

  {"type":"text", "text":"### 그래프 배열", "style":"heading", "y_position":0.50},
  {"type":"formula", "expression":"G_d[1] := beam", "variable_name":"G_d[1]", "operator":":=", "y_position":0.51},
  {"type":"formula", "expression":"G_d[2] := sup1", "variable_name":"G_d[2]", "operator":":=", "y_position":0.52},
  {"type":"formula", "expression":"G_d[3] := sup2", "variable_name":"G_d[3]", "operator":":=", "y_position":0.53},
  {"type":"formula", "expression":"G_d[4] := ld", "variable_name":"G_d[4]", "operator":":=", "y_position":0.54},
  {"type":"formula", "expression":"G_d[5] := dim1", "variable_name":"G_d[5]", "operator":":=", "y_position":0.55}
]

==========================================================
중요 주의사항
==========================================================
- Drawing 좌표에서 길이 변수(m 단위)는 자동으로 mm 변환됨 → 변수 그대로 사용
  예: L:=6 [m] → DrawRect에서 L 사용 시 자동 6000mm
- 비길이 변수(N, Pa 등)는 변환 없이 그대로 사용
- DrawLineLoad의 w1, w2 매개변수는 화살표 높이(mm) — 하중값 아님
- DrawPointLoad의 magnitude는 하중값, 화살표 길이(mm)는 arrowLength — angle은 arrowLength 뒤에만
- 문자열 매개변수는 큰따옴표로 감싸기: DrawText(x, y, "텍스트")
- 모든 도형은 반드시 G_이름[n] 배열에 할당해야 화면에 표시됨
""");

        // 기존 변수 컨텍스트
        if (existingVariables is { Count: > 0 })
        {
            // The `is { Count: > 0 }` pattern is false for both null and an empty dictionary. In
            // either case the whole header is left out, so the model sees no section about
            // existing variables.
            sb.AppendLine();
            sb.AppendLine("==========================================================");
            sb.AppendLine("기존 정의된 변수 (재정의 금지, 참조만 가능)");
            sb.AppendLine("==========================================================");
            // Each entry is printed as "  name = text". For example, {"L": "6 m"} becomes "  L = 6
            // m". Order follows dictionary enumeration, and names and values are inserted verbatim
            // with no escaping.
            foreach (var (name, text) in existingVariables)
            {
                sb.AppendLine($"  {name} = {text}");
            }
        }

        // The request comes after the rules and the variable list, framed by separator lines. It
        // is inserted verbatim, so any text it contains goes straight into the prompt.
        sb.AppendLine();
        sb.AppendLine("==========================================================");
        sb.AppendLine("사용자 요청");
        sb.AppendLine("==========================================================");
        sb.AppendLine(userPrompt);
        sb.AppendLine();
        // The checklist repeats the key output rules, so they are the last text in the prompt
        // after the user's request. These rules are a single JSON array, explicit "·"
        // multiplication, fraction and power syntax, define-before-use, units only in the unit
        // field, and every shape assigned to a G_ array. AppendLine adds the final newline after
        // the literal's last line.
        sb.AppendLine("""
==========================================================
출력
==========================================================
위의 5단계 구조를 따라 JSON 배열만 반환하세요.
- [ 로 시작하여 ] 로 끝나야 합니다. 다른 텍스트 금지.
- 모든 곱셈에 · 사용 (암묵적 곱셈 불가).
- 분수는 (분자)/(분모), 거듭제곱은 base^(지수) 형식.
- 변수는 참조 전에 반드시 먼저 정의.
- 수동 단위 변환 수식 절대 금지! unit 필드만 사용.
- 모든 도형은 G_이름[n] 배열에 할당 필수.
""");

        // Returns the prompt only. Nothing here checks the model's reply, so parsing and
        // validation are left to the code that sends this prompt.
        return sb.ToString();
    }
}
