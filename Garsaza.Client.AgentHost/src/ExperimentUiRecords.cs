/*
 * Declares immutable positional records for the experiment UI's settings, chat messages, attached
 * files and produced artifacts. Optional members default to empty strings or null, so callers need
 * to supply only the leading values.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>
/// RequestsPerDay and RemainingRequests stay null when they are not supplied, which is distinct
/// from zero.
/// </summary>
internal sealed record ExperimentUiSettings(string CodexExecutable,string WorkspaceRoot,string Model,string ApiKey,string CadBridgeExecutable="",string Account="",DateTimeOffset? SessionExpiresAt=null,string CredentialKind="session",string AccessKeyId="",string AccessKeyLabel="",int? RequestsPerDay=null,int? RemainingRequests=null,string BaseUrl="https://api.service.example");
/// <summary>
/// Attachments defaults to null rather than an empty list, so readers must handle null.
/// </summary>
internal sealed record ExperimentUiMessage(string Role,string Text,DateTimeOffset At,IReadOnlyList<ExperimentUiAttachment>? Attachments=null);
internal sealed record ExperimentUiAttachment(string Name,string FullPath,string Sha256);
internal sealed record ExperimentUiArtifact(string Name,string FullPath,string Description,bool SafeToOpen,long? SizeBytes=null,DateTimeOffset? UpdatedAt=null,string? Version=null);
