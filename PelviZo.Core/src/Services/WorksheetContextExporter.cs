/*
 * Turns the evaluator's state and the worksheet's regions into Markdown-style text for an AI
 * prompt. It writes a heading, then numeric variables on one comma-separated line with a unit
 * wherever the evaluator has one, string variables and user functions one per line, and a count of
 * regions per type; each section is left out when it has no entries.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PelviZo.Core.Document;
using PelviZo.Core.Formula;

namespace PelviZo.Core.Services;

/// <summary>
/// 워크시트 정보를 AI 입력용 텍스트로 변환
/// </summary>
public static class WorksheetContextExporter
{
    /// <summary>
    /// Evaluator와 Worksheet 정보를 AI 프롬프트에 삽입할 텍스트로 변환
    /// </summary>
    public static string ExportContext(Evaluator eval, Worksheet ws)
    {
        var sb = new StringBuilder();
        sb.AppendLine("## 현재 워크시트");

        // 숫자 변수
        var variables = eval.GetAllVariables();
        var units = eval.GetAllVariableUnits();
        if (variables.Count > 0)
        {
            sb.AppendLine($"### 변수 ({variables.Count}개)");
            var pairs = new List<string>();
            // A variable with a unit reads like "L = 12 m", one without like "n = 3", all joined
            // on a single line.
            foreach (var (name, val) in variables)
            {
                string formatted = FormatValue(val);
                if (units.TryGetValue(name, out var unit))
                    pairs.Add($"{name} = {formatted} {unit}");
                else
                    pairs.Add($"{name} = {formatted}");
            }
            sb.AppendLine(string.Join(", ", pairs));
        }

        // 문자열 변수
        var stringVars = eval.GetAllStringVariables();
        if (stringVars.Count > 0)
        {
            sb.AppendLine($"### 문자열 변수 ({stringVars.Count}개)");
            foreach (var (name, val) in stringVars)
            {
                sb.AppendLine($"  {name} = \"{val}\"");
            }
        }

        // 사용자 함수
        var functions = eval.GetAllUserFunctions();
        if (functions.Count > 0)
        {
            sb.AppendLine($"### 함수 ({functions.Count}개)");
            // Each function prints as name(params) = body, so f with parameters x and y and body
            // x+y gives "f(x, y) = x+y".
            foreach (var (name, (parameters, body)) in functions)
            {
                string paramList = string.Join(", ", parameters);
                sb.AppendLine($"  {name}({paramList}) = {body}");
            }
        }

        // 영역 요약
        var typeCounts = new Dictionary<RegionType, int>();
        // Tallies regions by type, so three Math regions and one Text region give the entries
        // "Math: 3" and "Text: 1".
        foreach (var r in ws.Regions)
        {
            if (!typeCounts.ContainsKey(r.Type)) typeCounts[r.Type] = 0;
            typeCounts[r.Type]++;
        }
        if (typeCounts.Count > 0)
        {
            sb.AppendLine("### 영역 요약");
            var parts = new List<string>();
            foreach (var (type, count) in typeCounts)
                parts.Add($"{type}: {count}");
            sb.AppendLine(string.Join(", ", parts));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Integral values below 1e15 in magnitude print with no decimals, so 12.0 gives "12"; all
    /// others use six significant digits, so 3.14159265 gives "3.14159" and 1e20 gives "1E+20".
    /// </summary>
    private static string FormatValue(double value)
    {
        // NaN and the infinities get fixed text before the integral check runs.
        if (double.IsNaN(value)) return "NaN";
        if (double.IsInfinity(value)) return value > 0 ? "∞" : "-∞";
        // 간결한 표시: 정수 값은 소수점 제거
        if (value == System.Math.Floor(value) && System.Math.Abs(value) < 1e15)
            return value.ToString("F0");
        return value.ToString("G6");
    }
}
