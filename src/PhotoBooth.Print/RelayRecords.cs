/*
 * Defines the records exchanged with a relay and the checks applied to their values. An
 * acknowledgement record serializes under snake_case JSON names, a status record reports pairing,
 * and a static helper caps image size and validates identifiers.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Json;
using SkiaSharp;

namespace PhotoBooth.Print;

/// <summary>
/// Detail defaults to an empty string, so callers may omit it.
/// </summary>
public sealed record RelayAck(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("job_id")] string JobId,
    [property: JsonPropertyName("local_job_id")] string LocalJobId,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("detail")] string Detail = "");

public sealed record RelayStatus(bool Paired, string? DeviceId, string Detail);

internal static class RelayValidation
{
    /// <summary>
    /// 30 MiB, that is 31,457,280 bytes.
    /// </summary>
    internal const int MaxImageBytes = 30 * 1024 * 1024;

    /// <summary>
    /// Fails on null, empty or over 128 characters, or any control or whitespace character; "job 1"
    /// fails because of its space.
    /// </summary>
    internal static bool IsIdentifier(string? value) =>
        !string.IsNullOrEmpty(value) &&
        value.Length <= 128 &&
        !value.Any(c => char.IsControl(c) || char.IsWhiteSpace(c));
}
