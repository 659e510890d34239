using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using DrawingPoint = System.Drawing.Point;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingSize = System.Drawing.Size;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>
/// Record equality compares every field, including UpdatedAt. ScreenshotDataUrl and Error are null
/// unless passed.
/// </summary>
internal sealed record ExperimentComputerState(bool Available, bool Enabled, string Status, string Action, string WindowTitle, string WindowId, DateTimeOffset UpdatedAt, string? ScreenshotDataUrl = null, string? Error = null);

/// <summary>
/// Record equality compares Attachments by list reference, not contents. Omitted optional members
/// stay null.
/// </summary>
internal sealed record ExperimentUiEvent(
    string SessionId,
    string Kind,
    string Text,
    ExperimentUiRequest? Request = null,
    IReadOnlyList<ExperimentUiAttachment>? Attachments = null,
    ExperimentComputerState? Computer = null,
    string? EngineeringRevision = null);
/// <summary>
/// A request shown to the UI: its id, kind ("approval", "question" from the engine, or "engineering" for an
/// open question of the engineering task), title and detail, and the questions to answer.
/// </summary>
internal sealed record ExperimentUiRequest(string Id, string Kind, string Title, string Detail, IReadOnlyList<ExperimentUiQuestion>? Questions = null);
/// <summary>One question to answer: the id its answer is bound to, its header and its options (none: free text).</summary>
internal sealed record ExperimentUiQuestion(string Id, string Header, IReadOnlyList<string> Options);
