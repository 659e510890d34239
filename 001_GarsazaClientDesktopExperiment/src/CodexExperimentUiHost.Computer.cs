namespace Garsaza.Client.Desktop.Experiment;

/// <summary>
/// Computer use in the host: the current chat session has its own lease (ComputerUseSession) when
/// computer use is offered and its component is installed; its state changes go to the UI as
/// "computer" events.
/// </summary>
internal sealed partial class CodexExperimentUiHost
{
    /// <summary>Where the leases' files go (stateRoot, else root); null when computer use is not offered.</summary>
    private readonly string? computerRoot;
    private ComputerUseSession? computer;

    /// <summary>
    /// Ends the previous session's lease and opens one for the session that became current. Without
    /// the installed component the UI is told so, and chat goes on without computer use.
    /// </summary>
    private void OpenComputer(string sessionId)
    {
        if (Interlocked.Exchange(ref computer, null) is { } previous) previous.DisposeAsync().AsTask().GetAwaiter().GetResult();
        if (computerRoot is null) return;
        if (!ComputerUseSession.IsPackagedAvailable)
        {
            Updated?.Invoke(new(sessionId, "computer", ComputerUseSession.MissingNotice, Computer: new(false, false, "stopped",
                ComputerUseSession.MissingNotice, "", "", DateTimeOffset.UtcNow)));
            return;
        }
        computer = new ComputerUseSession(computerRoot, sessionId, ComputerUseSession.PackagedExecutable,
            state => Updated?.Invoke(new(sessionId, "computer", state.Action, Computer: state)),
            helperDll: ComputerUseSession.PackagedHelper, fatalDiagnostic: AbortEngine);
    }

    /// <summary>
    /// The user takes the mouse and keyboard back: the lease is revoked and the running turn
    /// interrupted. A lease that cannot be revoked ends the engine.
    /// </summary>
    internal async Task<ExperimentComputerState?> TakeoverAsync(string sessionId)
    {
        Existing(sessionId);
        if (sessionId != activeSession) throw new IOException("CURRENT_SESSION_REQUIRED");
        try { computer?.Disable("用户已接管电脑操作"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AbortEngine();
            throw;
        }
        if (engine is { IsBusy: true } running) await running.InterruptAsync();
        return computer?.Current;
    }

    /// <summary>Ends the engine at once, so nothing acts on the computer without a lease.</summary>
    private void AbortEngine()
    {
        if (Interlocked.Exchange(ref engine, null) is { } running) running.AbortForSafety();
    }
}
