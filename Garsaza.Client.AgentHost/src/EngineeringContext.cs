/*
 * Keeps the host-side state of one engineering session in a per-session directory outside the
 * model workspace. That state is the registered workspace files with their expected hashes, plus a
 * generation counter that gates work. Callers take a generation from EnableTurn or
 * CaptureGeneration and pass it back to Authorize, ReconcileCurrent or Quiesce. Any EnableTurn or
 * DisableTurn in between raises the counter, so those stale calls are rejected with CANCELLED or
 * ignored. Each state change is written to native-control.json together with the counter.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Encodings.Web;
using Garsaza.Client.Core.Tasks;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Desktop.Experiment;

internal sealed class EngineeringContext
{
    /// <summary>
    /// Raised by every EnableTurn and DisableTurn, and by one when constructed over an existing
    /// control file.
    /// </summary>
    private long generation;
    private bool turnAllowed;
    private readonly object gate = new();
    internal readonly object RecoverySync = new();
    private readonly Dictionary<string,string> paths = new(StringComparer.OrdinalIgnoreCase);
    internal EngineeringContext(string hostRoot, ExperimentUiSession session)
    {
        SessionId=session.Id; Scope=new WorkspaceScope(session.Workspace); Directory=Path.Combine(hostRoot,"engineering-sessions",session.Id);
        var resolvedDirectory=Path.GetFullPath(Directory); var resolvedWorkspace=Scope.Root.TrimEnd(Path.DirectorySeparatorChar);
        // The separator is appended so that a root of C:\ws does not count C:\ws2 as inside it.
        if(resolvedDirectory.StartsWith(resolvedWorkspace+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("TRUSTED_HOST_PATH_INSIDE_MODEL_WORKSPACE");
        // Walks from the session directory up through each ancestor, and any existing one that is
        // a reparse point aborts construction.
        for(var node=Directory;node is not null;node=Path.GetDirectoryName(node))if(System.IO.Directory.Exists(node)&&(File.GetAttributes(node)&FileAttributes.ReparsePoint)!=0)throw new IOException("WORKSPACE_LINK_NOT_ALLOWED");
        System.IO.Directory.CreateDirectory(Directory);Audit=Path.Combine(Directory,"mcp-audit");System.IO.Directory.CreateDirectory(Audit);
        Control=Path.Combine(Directory,"native-control.json");RecoveryDecisions=Path.Combine(Directory,"native-recovery-decisions.json");var file=Path.Combine(Directory,"registered-files.json");
        // Stored keys are passed through Relative again, and Add throws if two of them normalize
        // to the same key.
        if(File.Exists(file))foreach(var pair in JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(file),EngineeringStateStore.Json)??new())paths.Add(Relative(pair.Key),pair.Value);
        // Continues one past the persisted generation, so values captured before a restart never
        // match, then always rewrites the control file as disabled.
        if(File.Exists(Control))using(var old=JsonDocument.Parse(File.ReadAllText(Control))) generation=old.RootElement.GetProperty("generation").GetInt64()+1;WriteControl(false,"","");
        // Seeds an empty decisions list only when the file is missing, keeping earlier decisions.
        if(!File.Exists(RecoveryDecisions))ProductionEngineeringProjectAdapter.Atomic(RecoveryDecisions,new{version=2,decisions=Array.Empty<object>()});
    }
    internal readonly string SessionId,Directory,Audit,Control,RecoveryDecisions;internal readonly WorkspaceScope Scope;
    /// <summary>
    /// Rooted input is made relative to the root, resolved through Scope, and made relative again
    /// with forward slashes, so rooted and relative spellings of one file share a key.
    /// </summary>
    internal string Relative(string path){var input=Path.IsPathRooted(path)?Path.GetRelativePath(Scope.Root,path):path;var full=Scope.Resolve(input);return Path.GetRelativePath(Scope.Root,full).Replace('\\','/');}
    internal void Register(string path,string expectedHash)
    {
        var relative=Relative(path);
        // The file's current hash must equal the expected one before it is recorded, otherwise
        // SOURCE_CHANGED is thrown.
        if(ProductionEngineeringProjectAdapter.HashFile(Scope.Resolve(relative))!=expectedHash) throw new IOException("SOURCE_CHANGED");
        lock(gate){paths[relative]=expectedHash;ProductionEngineeringProjectAdapter.Atomic(Path.Combine(Directory,"registered-files.json"),paths);}
    }
    internal void RegisterAttachments(ExperimentUiSession session)
    {
        foreach(var attachment in session.Attachments)if(!Registered(attachment.FullPath))Register(attachment.FullPath,attachment.Sha256);
    }
    internal void RequireTrusted(string path)
    {
        if(!Path.IsPathFullyQualified(path))throw new IOException("TRUSTED_HOST_PATH_INVALID");
        var full=Path.GetFullPath(path);var workspace=Scope.Root.TrimEnd(Path.DirectorySeparatorChar);
        // Rejects the workspace root itself as well as anything beneath it.
        if(full.Equals(workspace,StringComparison.OrdinalIgnoreCase)||full.StartsWith(workspace+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("TRUSTED_HOST_PATH_INSIDE_MODEL_WORKSPACE");
        // Checks the path and every existing ancestor, files included.
        for(var node=full;node is not null;node=Path.GetDirectoryName(node))
            if((File.Exists(node)||System.IO.Directory.Exists(node))&&(File.GetAttributes(node)&FileAttributes.ReparsePoint)!=0)throw new IOException("WORKSPACE_LINK_NOT_ALLOWED");
    }
    internal EngineeringCommandResult ReconcileCurrent(long captured,Func<EngineeringCommandResult> commit)
    {
        // The turn must still be enabled and the generation unchanged, and commit runs after the
        // lock is released.
        lock(gate)if(!turnAllowed||captured!=generation) throw new IOException("CANCELLED");
        return commit();
    }

    internal long Generation{get{lock(gate)return generation;}}

    internal bool Registered(string path){lock(gate)return paths.ContainsKey(Relative(path));}
    internal EngineeringStateStore Store()
    {
        lock(gate)return new(Scope,SessionId,paths.Keys.ToArray());
    }
    internal void RequireNoHostRecovery(){if(File.Exists(Path.Combine(Directory,"pending-recovery.json")))throw new IOException("RECOVERY_REQUIRED");}
    /// <summary>
    /// For example, from 4 this returns 5, and a later DisableTurn makes it 6, so Authorize with 5
    /// then throws CANCELLED.
    /// </summary>
    internal long EnableTurn(){lock(gate){turnAllowed=true;generation++;WriteControl(false,"","");return generation;}}
    internal void DisableTurn(){lock(gate){turnAllowed=false;generation++;WriteControl(false,"","");}}
    internal long CaptureGeneration(){lock(gate){if(!turnAllowed)throw new IOException("CANCELLED");return generation;}}
    internal bool Current(long captured){lock(gate)return turnAllowed&&captured==generation;}
    internal void Authorize(string operationId,string objectId,long captured){lock(gate){if(!turnAllowed||captured!=generation)throw new IOException("CANCELLED");WriteControl(true,operationId,objectId);}}
    /// <summary>
    /// Only the generation must match, so read-only work can be authorized while the turn is
    /// disabled, but not across an enable or disable.
    /// </summary>
    internal void AuthorizeReadOnly(string operationId,string objectId,long captured){lock(gate){if(captured!=generation)throw new IOException("CANCELLED");WriteControl(true,operationId,objectId);}}
    internal bool ReadOnlyCurrent(long captured){lock(gate)return captured==generation;}
    /// <summary>
    /// A stale generation leaves the control file untouched, so an old operation cannot clear a
    /// newer authorization.
    /// </summary>
    internal void Quiesce(long captured){lock(gate){if(captured==generation)WriteControl(false,"","");}}
    private void WriteControl(bool enabled,string operationId,string objectId)=>ProductionEngineeringProjectAdapter.Atomic(Control,new{enabled,generation,operationId,objectId});
}
