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
    /// Ends the previous session's lease and opens one for the session becoming current (the current
    /// one keeps its lease). Without the installed component the UI is told so, and chat goes on
    /// without computer use.
    /// </summary>
    private void OpenComputer(string sessionId)
    {
        if (computer is not null && sessionId == activeSession) return;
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
    /// The user takes the mouse and keyboard back: as a stop, sends not yet dispatched are dropped,
    /// the lease is revoked and the running turn interrupted.
    /// </summary>
    internal async Task<ExperimentComputerState?> TakeoverAsync(string sessionId)
    {
        Existing(sessionId);
        if (sessionId != activeSession) throw new IOException("CURRENT_SESSION_REQUIRED");
        Interlocked.Increment(ref stops);
        await RevokeComputerAsync("用户已接管电脑操作");
        TurnEnded(sessionId);
        if (engine is { } client && client.Session?.Id == sessionId) await client.InterruptAsync();
        return computer?.Current;
    }

    /// <summary>
    /// Revokes the lease. When control.json cannot be written the engine is ended at once and the
    /// lease closed without another write, so nothing acts on the computer under a stale lease.
    /// </summary>
    private async Task RevokeComputerAsync(string action)
    {
        try { computer?.Disable(action); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            var lease = computer;
            AbortEngine();
            try { await lease!.DisposeAsync(); }
            catch (Exception closing) when (closing is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>Ends the engine at once and drops the lease (its own monitor stops itself).</summary>
    private void AbortEngine()
    {
        Interlocked.Exchange(ref computer, null);
        if (Interlocked.Exchange(ref engine, null) is { } running) running.AbortForSafety();
    }
}
