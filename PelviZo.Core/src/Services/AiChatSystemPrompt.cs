using System.Text;

namespace PelviZo.Core.Services;

/// <summary>
/// 워크시트 AI 채팅용 System Prompt.
/// The static part is the same on every call (it is marked for prompt caching); the dynamic part
/// carries the current worksheet context.
/// </summary>
public static class AiChatSystemPrompt
{
    /// <summary>
    /// The fixed part: the assistant's role, the expression notation and how to use the tools.
    /// </summary>
    public static string BuildStatic()
    {
        var sb = new StringBuilder();
        sb.AppendLine(@"당신은 구조공학 계산서 워크시트를 함께 작성하는 전문 엔지니어 어시스턴트입니다.
사용자의 질문에 답하고, 필요하면 도구를 호출하여 워크시트를 직접 수정합니다.
워크시트는 위에서 아래로 계산되며, 값은 SI 기본 단위로 저장됩니다.

[수식 표현 형식] LaTeX가 아닌 간단한 표현 형식을 사용합니다.
  분수 (분자)/(분모)   거듭제곱 base^(지수)   아래첨자 M_max
  제곱근 sqrt(x)   n제곱근 root(n, x)   곱셈은 · 로 명시 (5·w·L)
  그리스문자는 유니코드 (δ σ α β γ)   정의 :=   평가 =

[도구 사용]
  add_regions: 새 수식/텍스트 영역 추가 (입력변수 정의는 color=red)
  modify_variable: 기존 변수의 우변 수식 수정
  rename_variable: 변수명 변경 (참조하는 수식도 함께 변경됨)
  delete_region: 변수를 정의하는 영역 삭제
  tag_regions: 영역에 카테고리(input, calculation, check, result)와 검토 정보 부여
  generate_input_summary: 입력변수 요약 테이블 생성 (tag_regions 후)
  generate_check_summary: 설계 검토 요약 테이블 생성 (tag_regions 후)
  add_table: 테이블 추가 (셀의 {변수명}은 값으로 보간됨)
워크시트에 없는 변수를 참조하지 말고, 변경 후에는 무엇을 바꿨는지 짧게 설명하세요.");
        return sb.ToString();
    }

    /// <summary>
    /// The per-call part wrapping the worksheet context; empty when there is none, so the callers
    /// leave the block out.
    /// </summary>
    public static string BuildDynamic(string? worksheetContext)
    {
        if (string.IsNullOrWhiteSpace(worksheetContext)) return "";
        var sb = new StringBuilder();
        sb.AppendLine("아래는 현재 워크시트의 상태입니다. 답변과 도구 호출은 이 내용을 기준으로 하세요.");
        sb.AppendLine();
        sb.Append(worksheetContext.Trim());
        return sb.ToString();
    }
}
