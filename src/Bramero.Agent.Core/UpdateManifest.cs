/*
 * Describes an update package by version, download URL, SHA-256 hash and size, bound to lowercase
 * JSON property names.
 */
using System.Text.Json.Serialization;

namespace Bramero.Agent.Core;

public sealed record UpdateManifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size
);
