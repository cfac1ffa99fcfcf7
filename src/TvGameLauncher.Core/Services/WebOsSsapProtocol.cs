using System.Globalization;
using System.Text.Json;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// Pure logic for talking to a LG webOS TV's SSAP-over-WebSocket interface
/// (used to launch the PC Games app and to power the TV off).
///
/// This class contains only deterministic data + parsing logic – it never opens a
/// socket itself, so the protocol bits can be unit-tested without any TV or socket dependencies.
/// </summary>
public static class WebOsSsapProtocol
{
    /// <summary>App id the PC Games companion app registers under on the TV.</summary>
    public const string PcGamesAppId = "com.sampledev.pcgames";

    /// <summary>
    /// Parses a MAC address. Accepts colon/dash/dot separators and any case. Returns
    /// false (and an empty array) when the input is not exactly 6 bytes of hex.
    /// </summary>
    public static bool TryParseMacBytes(string? mac, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(mac)) return false;

        // Every non-hex character is dropped, not only separators. For example "aa-bb-cc-dd-ee-ff"
        // yields "aabbccddeeff", but any string with exactly 12 hex digits is accepted, whatever
        // else it contains.
        string hex = new string(mac.Where(Uri.IsHexDigit).ToArray());
        if (hex.Length != 12) return false;

        var b = new byte[6];
        for (int i = 0; i < 6; i++)
        {
            // After the filter each pair is valid hex, so this check only protects against later
            // changes to the filter.
            if (!byte.TryParse(hex.AsSpan(i * 2, 2), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out b[i]))
                return false;
        }

        // The out array is assigned only on success; on every failure path it stays empty.
        bytes = b;
        return true;
    }

    /// <summary>
    /// Normalises a MAC to canonical <c>XX:XX:XX:XX:XX:XX</c> uppercase form, or "" when unparseable.
    /// </summary>
    public static string NormalizeMac(string? mac)
        => TryParseMacBytes(mac, out var bytes)
            ? string.Join(":", bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)))
            : "";

    /// <summary>
    /// Builds a standard 102-byte Wake-on-LAN magic packet for <paramref name="mac"/>:
    /// 6 × 0xFF followed by the 6-byte MAC repeated 16 times.
    /// Throws <see cref="ArgumentException"/> when the MAC cannot be parsed.
    /// </summary>
    public static byte[] BuildWolMagicPacket(string mac)
    {
        if (!TryParseMacBytes(mac, out var bytes))
            throw new ArgumentException($"Invalid MAC address: '{mac}'", nameof(mac));

        const int headerLen = 6;
        const int repeats = 16;
        // The packet length follows from the 6-byte MAC: 6 + 6 × 16 = 102 bytes.
        var packet = new byte[headerLen + bytes.Length * repeats]; // 6 + 6*16 = 102

        for (int i = 0; i < headerLen; i++) packet[i] = 0xFF;
        for (int r = 0; r < repeats; r++)
            Buffer.BlockCopy(bytes, 0, packet, headerLen + r * bytes.Length, bytes.Length);

        return packet;
    }

    /// <summary>
    /// JSON text frame for the SSAP <c>register</c> handshake.
    /// On first contact this triggers the on-screen pairing prompt; once approved, webOS
    /// returns a client-key in the response that can be reused next time.
    /// </summary>
    public static string BuildRegisterMessage(string id, string? clientKey)
    {
        var payload = new Dictionary<string, object?>
        {
            ["forcePairing"] = false,
            ["pairingType"] = "PROMPT",
            ["manifest"] = new Dictionary<string, object?>
            {
                ["manifestVersion"] = 1,
                ["appVersion"] = "1.0.0",
                ["signed"] = new Dictionary<string, object?>
                {
                    ["created"] = "20260101",
                    ["appId"] = "com.pcgames.console",
                    ["vendorId"] = "com.pcgames",
                    ["localizedAppNames"] = new Dictionary<string, string> { [""] = "PC Games" },
                    ["localizedVendorNames"] = new Dictionary<string, string> { [""] = "PC Games" },
                    ["permissions"] = RegisterPermissions,
                    ["serial"] = "pcgames-1"
                },
                ["permissions"] = RegisterPermissions
            }
        };

        // A blank key is left out so the TV goes to the pairing prompt; a stored key is trimmed
        // before it is sent.
        if (!string.IsNullOrWhiteSpace(clientKey))
            payload["client-key"] = clientKey!.Trim();

        var msg = new Dictionary<string, object?>
        {
            ["id"] = id,
            ["type"] = "register",
            ["payload"] = payload
        };

        // Dictionary keys are written exactly as given, including "client-key", because no naming
        // policy is applied.
        return JsonSerializer.Serialize(msg);
    }

    /// <summary>
    /// JSON text frame that asks webOS to launch the given app id (defaults to PC Games).
    /// </summary>
    public static string BuildLaunchAppMessage(string id, string appId = PcGamesAppId)
    {
        var msg = new Dictionary<string, object?>
        {
            ["id"] = id,
            ["type"] = "request",
            ["uri"] = "ssap://system.launcher/launch",
            ["payload"] = new Dictionary<string, object?> { ["id"] = appId }
        };

        return JsonSerializer.Serialize(msg);
    }

    /// <summary>
    /// Extracts the bits of an SSAP response we care about – the correlation id, the
    /// message type, an optional <c>client-key</c> (returned on successful pairing), and
    /// the payload's <c>returnValue</c>. Tolerant of malformed JSON: returns false instead of
    /// throwing.
    /// </summary>
    public static bool TryParseSsapResponse(
        string json,
        out string? id,
        out string? type,
        out string? clientKey,
        out bool returnValue,
        out string? error)
    {
        id = null;
        type = null;
        clientKey = null;
        returnValue = false;
        error = null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Each field is read only when it has the expected JSON kind; a wrong kind leaves the
            // default null or false rather than failing the parse.
            if (root.TryGetProperty("id", out var idProp) && idProp.ValueKind == JsonValueKind.String)
                id = idProp.GetString();
            if (root.TryGetProperty("type", out var typeProp) && typeProp.ValueKind == JsonValueKind.String)
                type = typeProp.GetString();
            if (root.TryGetProperty("error", out var errProp) && errProp.ValueKind == JsonValueKind.String)
                error = errProp.GetString();

            if (root.TryGetProperty("payload", out var payload) && payload.ValueKind == JsonValueKind.Object)
            {
                if (payload.TryGetProperty("client-key", out var keyProp) &&
                    keyProp.ValueKind == JsonValueKind.String)
                    clientKey = keyProp.GetString();
                if (payload.TryGetProperty("returnValue", out var rvProp) &&
                    (rvProp.ValueKind == JsonValueKind.True || rvProp.ValueKind == JsonValueKind.False))
                    returnValue = rvProp.GetBoolean();
            }

            // True means the text was valid JSON, not that the TV reported success; callers must
            // check returnValue and error.
            return true;
        }
        catch
        {
            // The out values stay at their defaults whenever parsing fails.
            return false;
        }
    }

    /// <summary>
    /// The same array appears both inside "signed" and next to it, so the two permission lists
    /// always match.
    /// </summary>
    private static readonly string[] RegisterPermissions =
    {
        "LAUNCH",
        "LAUNCH_WEBAPP",
        "APP_TO_APP",
        "CONTROL_POWER",
        "READ_INSTALLED_APPS",
        "READ_CURRENT_CHANNEL",
        "READ_RUNNING_APPS"
    };
}
