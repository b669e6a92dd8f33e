
namespace PelviZo.Core.Services;

/// <summary>
/// Interface for AI service
/// </summary>
public interface IAiService
{
    /// <summary>
    /// Configure the API key for authentication
    /// </summary>
    void SetApiKey(string apiKey);

    /// <summary>
    /// Check if API key is configured
    /// </summary>
    bool HasApiKey { get; }

    /// <summary>
    /// Service name for display purposes
    /// </summary>
    string ServiceName { get; }

    /// <summary>
    /// Extract formulas from an image (handwriting or drawing)
    /// </summary>
    /// <param name="imageData">Image byte array</param>
    /// <param name="mimeType">Image MIME type (default: image/png)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of extracted formulas</returns>
    Task<List<ExtractedFormula>> ExtractFormulasFromImageAsync(
        byte[] imageData, 
        string mimeType = "image/png",
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate formulas from natural language description
    /// </summary>
    /// <param name="userPrompt">User's description of what to calculate</param>
    /// <param name="existingVariables">Dictionary of existing variable names and their current values for context</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of generated formulas</returns>
    Task<List<ExtractedFormula>> GenerateFormulasFromTextAsync(
        string userPrompt, 
        Dictionary<string, string> existingVariables = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate formulas from a raw prompt sent to the AI as is
    /// </summary>
    /// <param name="rawPrompt">The raw prompt to send to AI</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of generated formulas</returns>
    Task<List<ExtractedFormula>> GenerateFormulasFromRawPromptAsync(
        string rawPrompt,
        CancellationToken cancellationToken = default);
}
