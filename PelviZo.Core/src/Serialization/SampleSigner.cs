using System.Security.Cryptography;
using System.Text;

namespace PelviZo.Core.Serialization;

/// <summary>
/// DHSampleFile 서명/검증 유틸리티.
/// 배포용 샘플 파일의 무결성을 위한 HMAC-SHA256 서명.
/// </summary>
public static class SampleSigner
{
    private static readonly byte[] Key = Encoding.UTF8.GetBytes("SAMPLE_SIGNING_KEY_PLACEHOLDER");

    /// <summary>
    /// JSON 문자열의 서명을 계산.
    /// </summary>
    public static string Sign(string json)
    {
        using var hmac = new HMACSHA256(Key);
        var bytes = Encoding.UTF8.GetBytes(json);
        var hash = hmac.ComputeHash(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// JSON 문자열의 서명을 검증.
    /// </summary>
    public static bool Verify(string json, string signature)
    {
        // Verification recomputes the hex digest over the same UTF-8 bytes, so any change in
        // whitespace or key order of the JSON fails the check.
        var expected = Sign(json);
        // Case is ignored because Sign emits lowercase hex while a stored signature may be
        // uppercase.
        return string.Equals(expected, signature, StringComparison.OrdinalIgnoreCase);
    }
}
