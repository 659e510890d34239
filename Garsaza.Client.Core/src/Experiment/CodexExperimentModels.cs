/*
 * Defines the stored session metadata and the launch options for a child app-server that talks
 * over standard streams. Validate checks paths, model, endpoint, key variable name, task id and
 * extra settings, and throws an IOException whose message is a fixed code at the first failure.
 * CreateProcessStartInfo runs Validate, cuts the inherited environment down to an allow-list and
 * puts the key into the child's environment. It passes each setting as a "-c key=value" pair and
 * adds the subcommand arguments last.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace Garsaza.Client.Core.Experiment;

/// <summary>实验会话 Owner 保存的隔离 Codex 会话元数据；不包含任何认证状态。</summary>
public sealed record CodexExperimentSession(
    string Id,
    string Title,
    string WorkspaceRoot,
    string? ThreadId,
    string? ActiveTurnId,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string? LastError = null);

/// <summary>实验域在启动 Codex 前的显式配置；唯一认证凭据通过环境变量名间接引用且不会写入任何继承参数。</summary>
public sealed record CodexExperimentOptions(
    string CodexExecutable,
    string CodexHome,
    string WorkspaceRoot,
    string SessionStoreRoot,
    string Model = "garsaza-ai",
    string BaseUrl = "https://203.0.113.10/v1/ai",
    string ApiKeyEnvironmentVariable = "GARSAZA_AI_SESSION_TOKEN",
    int RequestTimeoutSeconds = 45,
    JsonElement[]? DynamicTools = null,
    string[]? AdditionalConfig = null)
{
    /// <summary>
    /// These are added before every "-c" pair, so they come first on the command line.
    /// </summary>
    public string[]? ExecutableArguments { get; init; }
    public string? DeveloperInstructions { get; init; }
    /// <summary>
    /// When true, Validate accepts any model name that matches the pattern and any HTTPS base URL
    /// of the allowed shape. When false, only the default model and the fixed endpoint pass.
    /// </summary>
    public bool DirectProvider { get; init; }
    /// <summary>
    /// If set, it must be exactly 32 lowercase hex characters. It then becomes a request header and
    /// turns off request and stream retries.
    /// </summary>
    public string? GatewayTaskId { get; init; }
    public void Validate()
    {
        // IsPathFullyQualified rejects relative and drive-relative forms such as "C:tmp", so the
        // later GetFullPath calls never depend on the current directory.
        if (!Path.IsPathFullyQualified(CodexHome) ||
            !Path.IsPathFullyQualified(WorkspaceRoot) ||
            !Path.IsPathFullyQualified(SessionStoreRoot))
            throw new IOException("EXPERIMENT_PATH_REQUIRES_ABSOLUTE");

        // The comparison ignores case, so the profile's .codex folder or any folder under it is
        // refused. A folder that already holds auth.json is refused as well.
        var personalCodexHome = Path.GetFullPath(Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
            ".codex"));
        var configuredHome = Path.TrimEndingDirectorySeparator(Path.GetFullPath(CodexHome));
        if (configuredHome.Equals(personalCodexHome, StringComparison.OrdinalIgnoreCase) ||
            configuredHome.StartsWith(personalCodexHome + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            File.Exists(Path.Combine(configuredHome, "auth.json")))
            throw new IOException("EXPERIMENT_PERSONAL_ACCOUNT_FORBIDDEN");

        // The timeout must be from 1 to 300 seconds inclusive, so 0 and 301 both fail.
        if (string.IsNullOrWhiteSpace(CodexExecutable) || string.IsNullOrWhiteSpace(Model) ||
            RequestTimeoutSeconds is < 1 or > 300)
            throw new IOException("EXPERIMENT_CONFIGURATION_INVALID");

        if (DirectProvider)
        {
            // The model name must start with a letter or digit and be at most 128 characters long.
            // For example, "model-1.5" passes and "-x" fails.
            if (!Regex.IsMatch(Model, "^[A-Za-z0-9][A-Za-z0-9_.:/-]{0,127}$"))
                throw new IOException("EXPERIMENT_DIRECT_MODEL_INVALID");

            if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var directUri) ||
                directUri.Scheme != Uri.UriSchemeHttps ||
                string.IsNullOrEmpty(directUri.Host) ||
                !string.IsNullOrEmpty(directUri.UserInfo) ||
                !string.IsNullOrEmpty(directUri.Query) ||
                !string.IsNullOrEmpty(directUri.Fragment) ||
                BaseUrl.EndsWith('/'))
                throw new IOException("EXPERIMENT_DIRECT_ENDPOINT_INVALID");
        }
        else
        {
            if (Model != "garsaza-ai")
                throw new IOException("EXPERIMENT_MODEL_ALIAS_REQUIRED");

            // Both the parsed-URI checks and the final literal comparison must pass. Only the two
            // exact spellings, with or without an explicit port 443, get through.
            if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var serviceUri) ||
                serviceUri.Scheme != Uri.UriSchemeHttps ||
                serviceUri.Host != "203.0.113.10" ||
                !serviceUri.IsDefaultPort ||
                serviceUri.AbsolutePath != "/v1/ai" ||
                !string.IsNullOrEmpty(serviceUri.UserInfo) ||
                !string.IsNullOrEmpty(serviceUri.Query) ||
                !string.IsNullOrEmpty(serviceUri.Fragment) ||
                BaseUrl is not "https://203.0.113.10/v1/ai" and not "https://203.0.113.10:443/v1/ai")
                throw new IOException("EXPERIMENT_SERVICE_ENDPOINT_REQUIRED");
        }

        // The name may hold only uppercase letters, digits and underscores, may not start with a
        // digit, and is at most 128 characters long.
        if (!Regex.IsMatch(ApiKeyEnvironmentVariable, "^[A-Z_][A-Z0-9_]{0,127}$"))
            throw new IOException("EXPERIMENT_KEY_VARIABLE_INVALID");

        if (GatewayTaskId is not null && !Regex.IsMatch(GatewayTaskId, "^[a-f0-9]{32}$"))
            throw new IOException("GATEWAY_TASK_ID_INVALID");

        // Each extra entry must begin with "mcp_servers." in exact case. An empty array passes.
        if (AdditionalConfig is not null &&
            AdditionalConfig.Any(static c => !c.StartsWith("mcp_servers.", StringComparison.Ordinal)))
            throw new IOException("EXPERIMENT_EXTRA_CONFIGURATION_FORBIDDEN");
    }
    /// <summary>
    /// The key goes only into the child's environment, never onto the command line. A blank key
    /// throws after the option checks.
    /// </summary>
    public ProcessStartInfo CreateProcessStartInfo(string apiKey)
    {
        // JSON serialization yields a double-quoted, escaped literal, which serves as the string
        // value in each override.
        string Quote(string value) => JsonSerializer.Serialize(value);
        Validate();
        if (string.IsNullOrWhiteSpace(apiKey)) throw new IOException("EXPERIMENT_SERVICE_SESSION_REQUIRED");
        // All three streams are redirected as UTF-8 without a BOM, because the child later listens
        // on stdio and exchanges messages over these streams.
        var start = new ProcessStartInfo(CodexExecutable)
        {
            UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,
            WorkingDirectory=Path.GetFullPath(WorkspaceRoot),
            StandardInputEncoding=new UTF8Encoding(false),StandardOutputEncoding=new UTF8Encoding(false),StandardErrorEncoding=new UTF8Encoding(false)
        };
        // Each call adds two separate arguments, so values need no shell quoting.
        void Config(string value){start.ArgumentList.Add("-c");start.ArgumentList.Add(value);}
        // 宿主环境默认继承全部变量；拷贝后仅允许进程运行所需的最小白名单，任何 *_API_KEY 均不会向内继承。
        var inherited = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SystemRoot","WINDIR","TEMP","TMP","PATH","DOTNET_ROOT","COMSPEC","PATHEXT","ProgramFiles","ProgramFiles(x86)","ProgramW6432","ProgramData",
            "USERPROFILE","HOMEDRIVE","HOMEPATH","APPDATA","LOCALAPPDATA","PROCESSOR_ARCHITECTURE","NUMBER_OF_PROCESSORS"
        };
        // ToArray copies the keys so that entries can be removed while looping. The set ignores
        // case, so "Path" is kept as well as "PATH".
        foreach (var key in start.Environment.Keys.ToArray())
            if (!inherited.Contains(key))
                start.Environment.Remove(key);
        // These are set after the filtering so that it does not remove them.
        start.Environment["CODEX_HOME"]=Path.GetFullPath(CodexHome);
        start.Environment[ApiKeyEnvironmentVariable]=apiKey;
        if (ExecutableArguments is not null)
            foreach (var argument in ExecutableArguments)
                start.ArgumentList.Add(argument);
        Config($"model={Quote(Model)}");
        Config("model_provider=\"garsaza_ai\"");
        Config("model_providers.garsaza_ai.name=\"构维AI智能大模型\"");
        Config($"model_providers.garsaza_ai.base_url={Quote(BaseUrl)}");
        Config($"model_providers.garsaza_ai.env_key={Quote(ApiKeyEnvironmentVariable)}");
        Config("model_providers.garsaza_ai.wire_api=\"responses\"");
        Config("model_providers.garsaza_ai.requires_openai_auth=false");
        Config("model_providers.garsaza_ai.supports_websockets=false");
        // The header and the zero retries apply only when a task id is configured.
        if (GatewayTaskId is not null)
        {
            Config($"model_providers.garsaza_ai.http_headers={{ \"X-Garsaza-Task\" = {Quote(GatewayTaskId)} }}");
            Config("model_providers.garsaza_ai.request_max_retries=0");
            Config("model_providers.garsaza_ai.stream_max_retries=0");
        }
        Config("approval_policy=\"on-request\"");
        Config("sandbox_mode=\"workspace-write\"");
        if(OperatingSystem.IsWindows()) Config("windows.sandbox=\"unelevated\"");
        // Together with the exclude list below, this limits which variables the child's shell
        // commands can see and keeps the key variables out.
        Config("shell_environment_policy.inherit=\"core\"");
        // Distinct drops the duplicate when the configured variable is one of the listed names,
        // e.g. the default GARSAZA_AI_SESSION_TOKEN.
        Config($"shell_environment_policy.exclude={JsonSerializer.Serialize(new[]{ApiKeyEnvironmentVariable,"GARSAZA_AI_SESSION_TOKEN","GARSAZA_AI_MODEL_KEY","GARSAZA_MODEL_API_KEY","GARSAZA_DEEPSEEK_API_KEY","OPENAI_API_KEY","DEEPSEEK_API_KEY","OPENAI_ACCESS_TOKEN","ACCESS_TOKEN"}.Distinct(StringComparer.Ordinal))}");
        Config("cli_auth_credentials_store=\"file\"");
        // These are added after the fixed overrides, so an entry that repeats a key appears later
        // on the command line.
        if(AdditionalConfig is not null) foreach(var c in AdditionalConfig) Config(c);
        // The subcommand and listener come last, after all options.
        start.ArgumentList.Add("app-server"); start.ArgumentList.Add("--listen"); start.ArgumentList.Add("stdio://");
        return start;
    }
}
