namespace PelviZo.Core.Services;

/// <summary>
/// AI service for generating Python code from natural language prompts.
/// </summary>
public interface IAiCodeGenerationService
{
    /// <summary>
    /// Generate Python code that computes the requested outputs from the given inputs.
    /// </summary>
    Task<AiCodeGenerationResult> GeneratePythonCodeAsync(
        string userPrompt,
        Dictionary<string, VariableInfo> inputVariables,
        List<string> outputVariableNames,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Have the AI directly compute the answer.
    /// Returns the computed values directly in the response.
    /// </summary>
    Task<Dictionary<string, object>> ComputeDirectAsync(
        string userPrompt,
        Dictionary<string, object> inputVariables,
        List<string> outputVariableNames,
        CancellationToken cancellationToken = default);
}
