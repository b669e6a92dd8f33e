namespace PelviZo.Core.Services;

/// <summary>
/// AI로 생성된 수식 코드 결과
/// </summary>
public class AiCodeGenerationResult
{
    public string PythonCode { get; set; } = "";
    public string Explanation { get; set; } = "";
    /// <summary>
    /// Success stays false unless it is set explicitly, so a result that was never filled in reads
    /// as a failure.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
