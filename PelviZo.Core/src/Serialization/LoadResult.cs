using PelviZo.Core.Document;

namespace PelviZo.Core.Serialization;

/// <summary>
/// Result of loading a worksheet with verification status.
/// </summary>
/// <param name="Worksheet">The loaded worksheet</param>
/// <param name="IsVerifiedSample">True if the file is a verified .css sample; false for user save files</param>
public record LoadResult(Worksheet Worksheet, bool IsVerifiedSample);
