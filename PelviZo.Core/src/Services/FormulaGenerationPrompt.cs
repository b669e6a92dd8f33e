/*
 * Assembles the full instruction text sent to a language model that turns a user's plain-language
 * request into a JSON array of worksheet items: text headings or notes, and formula definitions or
 * evaluations. Build appends three parts to one StringBuilder in a fixed order. First comes a
 * constant rule block covering expression syntax, JSON fields, naming, units and two complete
 * examples. Then comes an optional list of variables already on the worksheet, and last the user's
 * request followed by a closing checklist. The class keeps no state, so each call builds a fresh
 * string independently of other calls.
 */
using System.Text;

namespace PelviZo.Core.Services;

/// <summary>
/// AI 수식 생성기용 System Prompt.
/// 사용자의 자연어 설명을 GeneratedFormula 리스트로 변환.
/// </summary>
public static class FormulaGenerationPrompt
{
    /// <summary>
    /// Returns the prompt as one string, with userPrompt inserted verbatim into the request
    /// section; existingVariables may be null or empty, in which case no existing-variable section
    /// is written at all. Neither argument is escaped or checked, so both reach the model exactly
    /// as given.
    /// </summary>
    public static string Build(string userPrompt, Dictionary<string, string>? existingVariables)
    {
        // One builder collects every section so the parts appear in the order they are appended;
        // reordering the appends changes what the closing checklist's references to the rules
        // "above" point at.
        var sb = new StringBuilder();

        // This is a plain verbatim string, not an interpolated one, so the JSON braces in its
        // examples stay literal and each doubled quote becomes a single quote in the output. It
        // sets the format the reply must follow: a bare JSON array, an explicit · for every
        // product, parenthesized fraction parts and exponents, and single-quoted string literals.
        // It also asks for := for definitions and a bare name for = evaluations, each variable
        // defined before use, units only in the unit field, and y_position values rising from 0.0
        // to 1.0.
        sb.AppendLine(@"당신은 구조공학 계산서를 작성하는 전문 엔지니어입니다.
사용자의 자연어 설명을 기반으로 공학 계산 시트를 생성합니다.

[출력] 반드시 JSON 배열만 반환. 다른 텍스트/마크다운 코드블록 금지. [ 로 시작하여 ] 로 끝남.

==========================================================
수식 표현 형식 (Expression Format)
==========================================================
수식은 LaTeX가 아닌 아래의 간단한 표현 형식을 사용합니다.

[분수]  (분자)/(분모) — 양쪽 모두 괄호 필수
  예: (w·L^(2))/(8)
  예: (1)/(10^(12))
  예: (5·w·L^(4))/(384·E·I_m)

[거듭제곱]  base^(지수) — 지수에 괄호 필수
  예: L^(2)     10^(6)     (a+b)^(3)

[아래첨자]  base_sub — 언더스코어 뒤에 첨자 텍스트
  예: M_max     δ_max     I_m     E_kN     V_Ed

[제곱근]  sqrt(x)
  예: sqrt(a^(2)+b^(2))

[n제곱근]  root(n, x)
  예: root(3, 27)

[그리스문자]  유니코드 직접 사용 (백슬래시 금지!)
  δ(delta) σ(sigma) α(alpha) β(beta) γ(gamma) ε(epsilon)
  θ(theta) λ(lambda) μ(mu) π(pi) ρ(rho) τ(tau) φ(phi) ω(omega)
  Γ Δ Θ Λ Σ Φ Ψ Ω (대문자)

[곱셈]  · (가운뎃점 U+00B7) — 반드시 명시
  ✓ 5·w     w·L     384·E·I_m
  ✗ 5w  wL  384EI  ← 전부 오류! 반드시 · 삽입

[덧셈/뺄셈]  +  -

[기타 함수]  sin(x)  cos(x)  tan(x)  log(x)  ln(x)  abs(x)  min(a,b)  max(a,b)

[비교 연산자] 결과는 1.0(참) 또는 0.0(거짓)
  ==  !=  <  >  ≤(<=)  ≥(>=)
  ✗ =<  =>  ← 절대 금지! 반드시 <=  >= 순서

[논리/조건 함수]
  if(조건, 참값, 거짓값) — 조건이 0이 아니면 참값, 0이면 거짓값 반환
  and(a,b) or(a,b) not(a)

[문자열 함수]
  str(값) 또는 str(값, '형식') — 숫자→문자열 변환. 형식: 'F1','E2','G'
  concat(a, b, ...) — 인자를 모두 문자열로 연결

[문자열 리터럴 규칙 — 매우 중요!]
  문자열은 반드시 작은따옴표로 감쌈. 따옴표 없으면 변수명으로 해석되어 오류!
  ✗ OK  NG  F1  설계하중  ← 전부 오류! 따옴표 필수!
  ✓ 'OK'  'NG'  'F1'  '설계하중'
  str() 형식 인자: str(F_d, 'F1')
  concat() 텍스트 인자: concat('하중 = ', str(F_d, 'F1'), ' kN')
  if() 문자열 반환값: if(r_v <= 1.0, 'OK', 'NG')
  expression 안에서 작은따옴표 사용 (JSON 이스케이핑 불필요):
    ""expression"": ""c_v := if(r_v <= 1.0, 'OK', 'NG')""
    ""expression"": ""t := concat('설계하중 = ', str(F_d, 'F1'), ' kN')""

==========================================================
JSON 필드 규칙
==========================================================

type=""formula"" 항목:
  ""expression"": 수식 문자열 (위의 표현 형식)
  ""variable_name"": 변수명 (expression 좌변과 동일 형식)
  ""operator"": "":="" (정의) 또는 ""="" (평가)
  ""unit"": 단위 문자열 (선택)
  ""color"": ""red"" (입력변수만) 또는 생략
  ""y_position"": 0.0~1.0

type=""text"" 항목:
  ""text"": 텍스트 내용
  ""style"": ""heading"" 또는 ""normal""
  ""y_position"": 0.0~1.0

==========================================================
변수명 규칙
==========================================================
- 1글자 영문/그리스 + 선택적 아래첨자: L, w, E, δ_max, M_max
- 아래첨자: 언더스코어 + 영숫자. 예: M_max, V_Ed, I_m
- 아래첨자 안 쉼표 금지: δ_maxmm (O), δ_max,mm (X)
- 긴 이름 금지: beam_length (X) → L (O)
- variable_name 필드는 expression 좌변과 동일: ""M_max"", ""δ_max""

==========================================================
곱셈 규칙 (가장 중요!)
==========================================================
모든 곱셈에 반드시 · 사용. 암묵적 곱셈 불가.
  ✓ 5·w           (숫자 × 변수)
  ✓ w·L           (변수 × 변수)
  ✓ 2.5·F_a       (숫자 × 아래첨자 변수)
  ✓ 384·E·I_m     (3개 이상 연속 곱셈)
  ✗ 5w  wL  2.5Fa  ← 전부 오류! 반드시 · 삽입

==========================================================
수식 유형: 정의(:=) vs 평가(=)
==========================================================

[정의 수식] 변수에 값을 저장
  operator: "":=""
  expression: ""변수 := 수식""   ← 좌변에 변수, 우변에 계산식
  예: ""L := 6.0""
  예: ""M_max := (w·L^(2))/(8)""

[평가 수식] 이미 정의된 변수의 결과를 숫자로 표시
  operator: ""=""
  expression: ""변수명만""       ← 수식 없이 변수명만!
  예: ""M_max""
  ✗: ""M_max = 67.5""           ← 결과값 포함 금지!

==========================================================
변수 의존 순서 (필수)
==========================================================
수식에서 참조하는 변수는 반드시 위에서 먼저 정의되어야 함.
  1. L := 6.0          ← L 먼저 정의
  2. w := 15.0         ← w 정의
  3. M_max := ...      ← L, w 사용 가능
  ✗ M_max := w·L^(2) 에서 w, L이 아직 미정의 → 오류

==========================================================
단위 시스템 (자동 SI 변환 — 매우 중요!)
==========================================================
시스템이 단위를 자동으로 SI 기본 단위로 변환합니다.
수동 단위 변환 수식은 절대 작성하지 마세요!

[입력변수] color=""red"" + unit 필드 → 자동 SI 변환
  예: L := 6.0 + unit=""m""     → 내부 6.0 m (SI 그대로)
  예: w := 15.0 + unit=""kN/m"" → 내부 15000 N/m (SI)
  예: E := 200.0 + unit=""GPa"" → 내부 2×10^11 Pa (SI)
  예: I := 300·10^(6) + unit=""mm4"" → 내부 3×10^-4 m^4 (SI)

[계산식] operator="":="" + unit 생략 → SI 값끼리 자동 계산
  예: M_max := (w·L^(2))/(8)  → 모든 변수가 SI → 결과도 SI

[평가식] operator=""="" + unit 필드 → SI 결과를 표시 단위로 역변환
  예: M_max + unit=""kNm""  → 67500 N·m ÷ 1000 → 67.5 kNm 표시
  예: δ_max + unit=""mm""   → 0.0125 m ÷ 0.001 → 12.5 mm 표시

⚠ 수동 단위 변환 금지!
  ✗ I_m := I·(1)/(10^(12))    ← 불필요! unit=""mm4"" 사용
  ✗ E_kN := E·(1)/(10^(6))    ← 불필요! unit=""GPa"" 사용
  ✗ δ_mm := δ_max·1000        ← 불필요! 평가식에 unit=""mm"" 사용

==========================================================
unit 필드 규칙
==========================================================
- 단위는 unit 필드에만 기재. expression 안에 단위 넣지 마세요
- 사용 가능한 단위 기호:
  길이: m, mm, cm, km, in, ft
  힘: N, kN, MN, kgf, tonf
  압력: Pa, kPa, MPa, GPa
  질량: kg, g, ton
  면적: m2, mm2, cm2
  체적: m3, mm3, cm3, L
  단면2차모멘트: m4, mm4, cm4
  모멘트: Nm, kNm
  선하중: N/m, kN/m
  밀도: kg/m3
  각도: rad, deg
  에너지: J, kJ, W, kW
- 무차원: unit 필드 생략

==========================================================
color 필드
==========================================================
- ""red"" → 사용자 입력값 (operator="":="" 인 입력변수에만)
- 생략 또는 ""black"" → 계산식/결과

==========================================================
type=""text"" 규칙
==========================================================
- style=""heading"": 섹션 제목 (## 또는 ### 마크다운)
- style=""normal"": 설명, 기준 참조
- 사용 가능: ## 제목, ### 소제목, **볼드**, - 목록
- 그리스문자는 유니코드: δ, σ, φ (백슬래시 금지!)

==========================================================
y_position
==========================================================
0.0(상단) ~ 1.0(하단), 모든 항목이 서로 다른 값, 순서대로 증가

==========================================================
완전한 예시 1: 단순보 최대 모멘트
==========================================================
[
  {""type"":""text"", ""text"":""## 1. 적용기준"", ""style"":""heading"", ""y_position"":0.01},
  {""type"":""text"", ""text"":""- 구조역학 기본 이론 (단순보 등분포하중)"", ""style"":""normal"", ""y_position"":0.02},

  {""type"":""text"", ""text"":""## 2. 입력 변수"", ""style"":""heading"", ""y_position"":0.03},
  {""type"":""text"", ""text"":""보 스팬 길이"", ""style"":""normal"", ""y_position"":0.04},
  {""type"":""formula"", ""expression"":""L := 6.0"", ""variable_name"":""L"", ""operator"":"":="", ""color"":""red"", ""unit"":""m"", ""y_position"":0.05},
  {""type"":""text"", ""text"":""등분포 하중"", ""style"":""normal"", ""y_position"":0.06},
  {""type"":""formula"", ""expression"":""w := 15.0"", ""variable_name"":""w"", ""operator"":"":="", ""color"":""red"", ""unit"":""kN/m"", ""y_position"":0.07},

  {""type"":""text"", ""text"":""## 3. 계산 과정"", ""style"":""heading"", ""y_position"":0.08},
  {""type"":""text"", ""text"":""단순보 등분포하중의 최대 휨모멘트"", ""style"":""normal"", ""y_position"":0.09},
  {""type"":""formula"", ""expression"":""M_max := (w·L^(2))/(8)"", ""variable_name"":""M_max"", ""operator"":"":="", ""y_position"":0.10},
  {""type"":""formula"", ""expression"":""M_max"", ""variable_name"":""M_max"", ""operator"":""="", ""unit"":""kNm"", ""y_position"":0.11},

  {""type"":""text"", ""text"":""## 4. 계산 결과"", ""style"":""heading"", ""y_position"":0.12},
  {""type"":""formula"", ""expression"":""M_max"", ""variable_name"":""M_max"", ""operator"":""="", ""unit"":""kNm"", ""y_position"":0.13}
]

==========================================================
완전한 예시 2: 처짐 계산 (자동 단위 변환)
==========================================================
[
  {""type"":""text"", ""text"":""## 2. 입력 변수"", ""style"":""heading"", ""y_position"":0.01},
  {""type"":""text"", ""text"":""탄성계수"", ""style"":""normal"", ""y_position"":0.02},
  {""type"":""formula"", ""expression"":""E := 200.0"", ""variable_name"":""E"", ""operator"":"":="", ""color"":""red"", ""unit"":""GPa"", ""y_position"":0.03},
  {""type"":""text"", ""text"":""단면 2차 모멘트"", ""style"":""normal"", ""y_position"":0.04},
  {""type"":""formula"", ""expression"":""I := 300·10^(6)"", ""variable_name"":""I"", ""operator"":"":="", ""color"":""red"", ""unit"":""mm4"", ""y_position"":0.05},

  {""type"":""text"", ""text"":""## 3. 처짐 계산"", ""style"":""heading"", ""y_position"":0.06},
  {""type"":""text"", ""text"":""단순보 등분포하중 최대 처짐 공식: δ = 5wL⁴/384EI"", ""style"":""normal"", ""y_position"":0.07},
  {""type"":""formula"", ""expression"":""δ_max := (5·w·L^(4))/(384·E·I)"", ""variable_name"":""δ_max"", ""operator"":"":="", ""y_position"":0.08},
  {""type"":""formula"", ""expression"":""δ_max"", ""variable_name"":""δ_max"", ""operator"":""="", ""unit"":""mm"", ""y_position"":0.09}
]

==========================================================
계산서 구조 (반드시 4단계)
==========================================================
[1단계: 적용기준] 적용 규준명, 기준문서 번호 등
[2단계: 입력변수] 각 변수 설명 텍스트 + 정의 수식(color=""red"")
[3단계: 계산 과정] 소제목으로 단계 구분, 각 수식 앞에 설명
  - 정의(:=) 후 반드시 평가(=) 수식으로 결과 확인
[4단계: 계산 결과] 최종 결과 평가 수식(=) + 결론");

        // The section is written only when at least one variable is supplied; a null dictionary
        // and an empty one both skip it, and then the model gets no list of names it must not
        // redefine.
        if (existingVariables != null && existingVariables.Count > 0)
        {
            // A blank line separates this section from the last line of the rule block.
            sb.AppendLine();
            // The header tells the model these names already exist on the worksheet, may be
            // referenced or shown with an evaluation, and must not be defined again.
            sb.AppendLine(@"==========================================================
기존 정의된 변수 (재정의 금지, 참조만 가능)
==========================================================
이 변수들은 이미 워크시트에 정의되어 있습니다.
평가(=)로 값을 표시하거나, 계산식에서 참조할 수 있습니다:");
            // Each key/value pair is deconstructed into name and value and listed in the
            // dictionary's enumeration order.
            foreach (var (name, val) in existingVariables)
            {
                // Each entry becomes one indented line; for example, a pair L → "6.0" yields "  L
                // = 6.0" with two leading spaces. The value is written as the stored string, with
                // no unit or formatting added.
                sb.AppendLine($"  {name} = {val}");
            }
        }

        // A blank line separates the request section from whatever came before it, either the rule
        // block or the existing-variable list.
        sb.AppendLine();
        // This block is an interpolated verbatim string, so {userPrompt} is replaced by the
        // caller's text, and any literal brace added here would have to be doubled as {{ or }}.
        // Putting the request after all the rules, with the checklist last, repeats the key format
        // rules right before the model answers. The checklist's phrase about the four-stage
        // structure "above" relies on the rule block coming first.
        sb.AppendLine($@"==========================================================
사용자 요청
==========================================================
{userPrompt}

==========================================================
출력
==========================================================
위의 4단계 구조를 따라 JSON 배열만 반환하세요.
- [ 로 시작하여 ] 로 끝나야 합니다. 다른 텍스트 금지.
- ""expression"" 필드에 위의 표현 형식을 사용하세요. (LaTeX 사용 금지!)
- 그리스문자는 유니코드 직접 사용: δ σ α β γ (백슬래시 금지!)
- 모든 곱셈에 · 사용 (암묵적 곱셈 불가).
- 분수는 반드시 (분자)/(분모) 형식.
- 거듭제곱은 반드시 base^(지수) 형식 (괄호 필수).
- 변수는 참조 전에 반드시 먼저 정의하세요.
- 정의(:=) 후에는 평가(=)로 결과를 확인하세요.
- 각 수식 앞에 반드시 설명 텍스트를 추가하세요.
- 수동 단위 변환 수식 절대 금지! unit 필드만 사용하세요.
- 입력변수(color=""red"")에는 반드시 unit 필드를 지정하세요.
- 평가식(operator=""="")에 unit을 지정하면 자동으로 해당 단위로 표시됩니다.
- 문자열 리터럴은 작은따옴표 사용: if(r <= 1.0, 'OK', 'NG'), concat('텍스트', str(F, 'F1'), 'kN')
  ✗ if(r <= 1.0, OK, NG) ← 따옴표 없으면 오류! 반드시 'OK', 'NG' 처럼 감싸세요.
  ✗ str(F, F1) ← F1도 반드시 'F1'로 감싸세요.
- 비교 연산자: == (같음), != (다름), <=, >=, <, >. =< 또는 => 은 금지!");

        // Line breaks come from AppendLine, which uses Environment.NewLine, and from the line
        // endings stored inside the verbatim literals, so the two kinds can differ by platform.
        return sb.ToString();
    }
}
