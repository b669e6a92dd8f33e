using System.Collections.Generic;
using System.Linq;

namespace PelviZo.Core.Input
{
    /// <summary>
    /// 텍스트 자동 변환 엔진
    /// 키 입력 시 특정 패턴을 감지하여 자동으로 치환
    /// </summary>
    /// <example>
    /// var transformer = new TextTransformer();
    /// var result = transformer.TryTransform(text, cursorPosition);
    /// if (result.WasTransformed) {
    ///     text = result.NewText;
    ///     cursorPosition = result.NewCursorPosition;
    /// }
    /// </example>
    public class TextTransformer
    {
        /// <summary>
        /// Kept sorted by trigger length, longest first, so a longer trigger wins over a shorter
        /// one ending at the same cursor.
        /// </summary>
        private readonly List<TransformRule> _rules = new List<TransformRule>();

        /// <summary>
        /// 등록된 규칙 목록 (읽기 전용)
        /// </summary>
        public IReadOnlyList<TransformRule> Rules => _rules.AsReadOnly();

        /// <summary>
        /// Every new instance starts with the ":" to ":=" definition rule already registered.
        /// </summary>
        public TextTransformer()
        {
            // 기본 규칙 등록
            RegisterDefaultRules();
        }

        /// <summary>
        /// 기본 변환 규칙 등록
        /// </summary>
        private void RegisterDefaultRules()
        {
            // ":" → ":=" 치환
            AddRule(":", ":=", "정의 연산자",
                condition: ctx =>
                {
                    // 이미 := 인 경우 (뒤에 = 가 있거나 앞에 : 가 있음) 변환 안 함
                    if (ctx.CharAfter == '=') return false;
                    // A ':' before the trigger means the user typed a second colon after an
                    // existing one, so it is left alone.
                    if (ctx.CharBefore == ':') return false;
                    return true;
                });
        }

        /// <summary>
        /// 새 변환 규칙 추가
        /// </summary>
        public void AddRule(string trigger, string replacement, string description = "",
                           System.Func<TransformContext, bool> condition = null)
        {
            // Duplicate triggers are allowed; among equal lengths the first match whose Condition
            // passes is applied.
            _rules.Add(new TransformRule
            {
                Trigger = trigger,
                Replacement = replacement,
                Description = description,
                Condition = condition,
                IsEnabled = true
            });

            // 트리거 길이 내림차순 정렬 (긴 패턴부터 매칭)
            _rules.Sort((a, b) => b.Trigger.Length.CompareTo(a.Trigger.Length));
        }

        /// <summary>
        /// 규칙 제거
        /// </summary>
        public bool RemoveRule(string trigger)
        {
            // Removes every rule with this trigger, defaults included; returns false only when
            // none matched.
            return _rules.RemoveAll(r => r.Trigger == trigger) > 0;
        }

        /// <summary>
        /// 규칙 활성화/비활성화
        /// </summary>
        public void SetRuleEnabled(string trigger, bool enabled)
        {
            // With duplicate triggers only the first rule in sorted order is toggled.
            var rule = _rules.FirstOrDefault(r => r.Trigger == trigger);
            if (rule != null)
            {
                rule.IsEnabled = enabled;
            }
        }

        /// <summary>
        /// 텍스트 변환 시도
        /// </summary>
        /// <param name="text">현재 텍스트</param>
        /// <param name="cursorPosition">커서 위치</param>
        /// <returns>변환 결과</returns>
        public TransformResult TryTransform(string text, int cursorPosition)
        {
            // Cursor 0 has nothing before it, so no trigger can end there; null or empty text
            // returns unchanged.
            if (string.IsNullOrEmpty(text) || cursorPosition <= 0)
            {
                return TransformResult.NoChange(text, cursorPosition);
            }

            // Only one rule is applied per call, even if the replacement itself would match
            // another trigger.
            foreach (var rule in _rules.Where(r => r.IsEnabled))
            {
                int triggerLength = rule.Trigger.Length;

                // 커서 앞에 트리거가 있는지 확인
                if (cursorPosition < triggerLength)
                    continue;

                // The trigger must end exactly at the cursor. Example: text "a:" with cursor 2
                // gives triggerStart 1 for ":".
                int triggerStart = cursorPosition - triggerLength;
                string potentialTrigger = text.Substring(triggerStart, triggerLength);

                if (potentialTrigger == rule.Trigger)
                {
                    // 조건 검사
                    var context = new TransformContext
                    {
                        FullText = text,
                        CursorPosition = cursorPosition,
                        TriggerStartIndex = triggerStart,
                        CharBefore = triggerStart > 0 ? text[triggerStart - 1] : null,
                        CharAfter = cursorPosition < text.Length ? text[cursorPosition] : null
                    };

                    // A failed condition falls through to the next shorter rule instead of ending
                    // the search.
                    if (rule.Condition != null && !rule.Condition(context))
                        continue;

                    // 변환 수행
                    string newText = text.Substring(0, triggerStart) +
                                    rule.Replacement +
                                    text.Substring(cursorPosition);

                    // Cursor lands after the replacement. Example: "a:" with cursor 2 becomes
                    // "a:=" with cursor 3.
                    int newCursor = triggerStart + rule.Replacement.Length;

                    return new TransformResult
                    {
                        WasTransformed = true,
                        NewText = newText,
                        NewCursorPosition = newCursor,
                        AppliedRule = rule
                    };
                }
            }

            // Text and cursor come back unchanged when no enabled rule matches.
            return TransformResult.NoChange(text, cursorPosition);
        }

        /// <summary>
        /// 모든 규칙 초기화
        /// </summary>
        public void ClearRules()
        {
            _rules.Clear();
        }

        /// <summary>
        /// 기본 규칙으로 초기화
        /// </summary>
        public void ResetToDefault()
        {
            ClearRules();
            // Custom rules are dropped; only the built-in defaults remain.
            RegisterDefaultRules();
        }
    }
}
