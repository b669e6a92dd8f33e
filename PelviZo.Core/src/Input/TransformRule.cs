using System;

namespace PelviZo.Core.Input
{
    /// <summary>
    /// 텍스트 변환 규칙
    /// 예: ":" → ":=" 자동 변환
    /// </summary>
    public class TransformRule
    {
        /// <summary>
        /// 트리거 문자열 (입력 시 이 문자열이 감지됨)
        /// 예: ":"
        /// </summary>
        public string Trigger { get; set; } = "";

        /// <summary>
        /// 치환될 문자열
        /// 예: ":="
        /// </summary>
        public string Replacement { get; set; } = "";

        /// <summary>
        /// 규칙 설명 (디버깅/UI 표시용)
        /// </summary>
        public string Description { get; set; } = "";

        /// <summary>
        /// 이 규칙의 활성화 여부
        /// </summary>
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// 추가 조건 (선택적)
        /// 예: 뒤에 '=' 이 있으면 변환 안 함 (이미 := 인 경우)
        /// </summary>
        public Func<TransformContext, bool> Condition { get; set; }

        /// <summary>
        /// Parameterless form leaves Trigger and Replacement empty and Condition null, so such a
        /// rule applies with no extra test.
        /// </summary>
        public TransformRule() { }

        /// <summary>
        /// Condition stays null here, so the rule fires whenever Trigger sits right before the
        /// cursor.
        /// </summary>
        public TransformRule(string trigger, string replacement, string description = "")
        {
            Trigger = trigger;
            Replacement = replacement;
            Description = description;
        }
    }

    /// <summary>
    /// 변환 조건 평가를 위한 컨텍스트
    /// </summary>
    public class TransformContext
    {
        /// <summary>
        /// 전체 텍스트
        /// </summary>
        public string FullText { get; set; } = "";

        /// <summary>
        /// 커서 위치
        /// </summary>
        public int CursorPosition { get; set; }

        /// <summary>
        /// 트리거 시작 인덱스
        /// </summary>
        public int TriggerStartIndex { get; set; }

        /// <summary>
        /// 트리거 앞 문자 (없으면 null)
        /// </summary>
        public char? CharBefore { get; set; }

        /// <summary>
        /// 커서 뒤 문자 (없으면 null)
        /// </summary>
        public char? CharAfter { get; set; }
    }

    /// <summary>
    /// 변환 결과
    /// </summary>
    public class TransformResult
    {
        /// <summary>
        /// 변환 여부
        /// </summary>
        public bool WasTransformed { get; set; }

        /// <summary>
        /// 변환된 텍스트
        /// </summary>
        public string NewText { get; set; } = "";

        /// <summary>
        /// 새 커서 위치
        /// </summary>
        public int NewCursorPosition { get; set; }

        /// <summary>
        /// 적용된 규칙
        /// </summary>
        public TransformRule AppliedRule { get; set; }

        /// <summary>
        /// 변환 없음 결과
        /// </summary>
        public static TransformResult NoChange(string text, int cursorPosition)
        {
            // Keeps the input text and cursor as they are, and AppliedRule stays null, so callers
            // can return it unchanged.
            return new TransformResult
            {
                WasTransformed = false,
                NewText = text,
                NewCursorPosition = cursorPosition
            };
        }
    }
}
