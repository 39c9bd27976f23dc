/*
 * Immutable record whose properties map to camelCase JSON keys through System.Text.Json
 * attributes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriteTro;

/// <summary>
/// The three Guid properties are nullable, so a JSON null deserializes to null rather than failing.
/// </summary>
public sealed record UploadAnswer(
	[property: JsonPropertyName("id")] Guid? Id,
	[property: JsonPropertyName("mode")] string Mode,
	[property: JsonPropertyName("state")] string State,
	[property: JsonPropertyName("partSize")] long PartSize,
	[property: JsonPropertyName("partCount")] int PartCount,
	[property: JsonPropertyName("nodeId")] Guid? NodeId,
	[property: JsonPropertyName("versionId")] Guid? VersionId
);
