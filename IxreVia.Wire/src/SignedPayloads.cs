/*
 * Checks a three-part, dot-separated token with ECDSA and SHA-256 over its first two parts as
 * sent. Only when a key from TrustedKeys accepts the signature is the base64url middle part
 * deserialized as JSON into T. A wrong part count, bad base64, a rejected signature or bad JSON
 * all yield null.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxreVia.Wire;

/// <summary>
/// Verifies compact JWT-shaped tokens against the built-in trusted public keys.
/// </summary>
public static class SignedPayloads {
    public const string ProductionPublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPpEz/RHzh+WTmObl1yUWJlZRXxmI\nNFwa3ZnmCGDizJHHtaLMa564/aeHXEh9TpQNpJS+ypi9+hBZ4e5ScPs91A==\n-----END PUBLIC KEY-----";
    public const string DevelopmentPublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEsR2Ffw9YkpmQSXQxC6tlU7y0sc/Q\nTmAAbatw9//gQ973rwkhs+bU3dgW0jcPxansY8QbevkSLnIAO3CGSROXdQ==\n-----END PUBLIC KEY-----";

    static IEnumerable<string> TrustedKeys() {
        var production = ProductionPublicKeyPem;
        if (production.Length > 0) yield return production;
    }
    public static T? Verify<T>(string token) where T : class {
        var parts = (token ?? "").Split('.');
        if (parts.Length != 3) return null;
        byte[] signature, body;
        // The header part is never decoded or inspected; only the signature and body are.
        try { signature = FromBase64Url(parts[2]); body=FromBase64Url(parts[1]);}
        catch (FormatException) { return null; }
        // The signed input is the original encoded text, so re-encoding cannot change what is
        // checked.
        var data = Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}");
        foreach (var pem in TrustedKeys()) {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pem);
            // The signature must be raw fixed-width r and s concatenated, not DER.
            if (!ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) continue;
            // The first key that verifies decides; bad JSON returns null without trying further
            // keys.
            try { return JsonSerializer.Deserialize<T>(body, DesktopWire.Json); }catch (JsonException) { return null; }
        }
        return null;
    }
    static byte[] FromBase64Url(string text) {
        var s = text.Replace('-', '+').Replace('_', '/');
        // Restores padding: a length of 22 gets (4 - 2) % 4 = 2 '=' characters, and a length of 24
        // gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
