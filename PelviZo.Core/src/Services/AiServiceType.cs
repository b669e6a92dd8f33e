using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelviZo.Core.Services;

/// <summary>
/// AI model type for script generation
/// </summary>
public enum AiServiceType
{
    /// <summary>
    /// Claude is value 0, the default when no value is set.
    /// </summary>
    Claude,
    Gemini,
    Ollama
}
