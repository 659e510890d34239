namespace Garsaza.Client.Core.Workspace;

/// <summary>
/// One workspace folder. Every path a caller hands in is resolved relative to Root and must stay
/// inside it; links in any existing folder on the way are refused.
/// </summary>
public sealed class WorkspaceScope
{
    public string Root { get; }

    public WorkspaceScope(string root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root)) throw new IOException("WORKSPACE_ROOT_INVALID");
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (!Directory.Exists(Root)) throw new IOException("WORKSPACE_ROOT_MISSING");
        if ((File.GetAttributes(Root) & FileAttributes.ReparsePoint) != 0) throw new IOException("WORKSPACE_REPARSE_POINT");
    }

    /// <summary>
    /// Either slash is accepted. The target need not exist; every existing folder between Root and
    /// the target, and the target itself, must not be a link.
    /// </summary>
    public string Resolve(string relative)
    {
        var normalized = relative?.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        if (normalized is null || Path.IsPathRooted(normalized)) throw new IOException("WORKSPACE_PATH_INVALID");
        var full = Path.GetFullPath(Path.Combine(Root, normalized));
        var path = Path.GetRelativePath(Root, full);
        if (path == ".." || path.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(path)) throw new IOException("WORKSPACE_PATH_ESCAPE");
        for (var current = full; current.Length > Root.Length; current = Path.GetDirectoryName(current)!)
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("WORKSPACE_REPARSE_POINT");
        return full;
    }
}
