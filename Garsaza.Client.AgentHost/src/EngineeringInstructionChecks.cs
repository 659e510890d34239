/*
 * Runs offline self-checks on the engineering guidance and instructions, reporting each result
 * through a boolean callback and returning the names of the named assertions that passed. It first
 * shows that the workspace guidance copy leaves an existing AGENTS.md alone and fills it in once
 * it is gone. It then builds the instruction text, feeds it to a client and compares the
 * parameters for a fresh thread and a resumed one. Finally it matches required phrases against a
 * local copy of the rules. Later steps reuse the fixture folder, the guidance file and the built
 * instructions from earlier ones.
 */
using Garsaza.Client.Core.Experiment;
using System.Text.Json;

namespace Garsaza.Client.Desktop.Experiment;

internal static class EngineeringInstructionChecks
{
    /// <summary>
    /// Offline checks that workspace guidance is copied only when missing and that the engineering
    /// rules reach new and resumed threads. Each check reports through the callback.
    /// </summary>
    internal static async Task<string[]> RunAsync(
        string root, string executable, Action<bool> check)
    {
        var fixture = Path.Combine(root, "guidance-fixture");
        Directory.CreateDirectory(fixture);
        var template = Path.Combine(root, "updated-guidance.md");
        // The template and the existing file get different texts so that a later read shows which
        // of the two ended up in AGENTS.md.
        File.WriteAllText(template, "updated packaged guidance");
        var guidance = Path.Combine(fixture, "AGENTS.md");
        File.WriteAllText(guidance, "user customized workspace guidance");
        // An existing AGENTS.md must survive; only after it is deleted does the packaged template
        // get copied.
        EngineeringInstructions.CopyWorkspaceGuidanceIfMissing(template, fixture);
        check(File.ReadAllText(guidance) == "user customized workspace guidance");
        File.Delete(guidance);
        EngineeringInstructions.CopyWorkspaceGuidanceIfMissing(template, fixture);
        check(File.ReadAllText(guidance) == "updated packaged guidance");

        // The notice text is handed to Build, and the check below requires the built text to end
        // with exactly this string.
        var notice = "synthetic tools unavailable notice";
        var instructions = EngineeringInstructions.Build(notice);
        // Both tests are ordinal, so any change in the wording, punctuation or the \r\n line
        // breaks of Build's output makes this check report false.
        check(
            instructions.Contains("工程任务必须遵守以下规则，并在恢复旧会话时继续适用：\r\n" +
                "1. 用户要求按图建三维时，还原可见主体、管口、阀门、驱动、支架与连接关系。" +
                "未获得简化授权，不擅自降为粗略包络，不能用“协调模型”标签替代用户要求；" +
                "资料不足时标明阶段状态与依据。\r\n" +
                "2. 关键尺寸冲突向用户询问后，等待答复再执行依赖该尺寸的建模，不能自行选值；" +
                "可以继续不依赖该值的工作。\r\n" +
                "3. 用户投诉形状、位置或缺少结构时，对照原图检查模型实际几何。灯光、材质和显示调整不能冒充几何修复。\r\n" +
                "4. 按相同方向比较原图与模型的正视、侧视、俯视及必要剖面。实体有效、实体数量一致或软件能打开，" +
                "不能代替图纸还原检查。\r\n" +
                "5. 交付须区分独立实体、独立零件文件、导入多实体与具有草图和特征历史的原生参数化模型；" +
                "STEP 导入不能宣称具备原生参数化装配和特征树。\r\n" +
                "6. 最终回复、核查报告和交付清单的完成状态必须一致，列明已还原、已核查、待确认和未完成内容；" +
                "只有真实完成相应验证才称为完成或已核验。",
                StringComparison.Ordinal) && instructions.EndsWith(notice, StringComparison.Ordinal));

        // The instructions just built become the client's developer instructions, and the factory
        // passed last always returns one fixed string; the steps that follow only build parameters
        // and read client state.
        await using var client = new CodexExperimentClient(new CodexExperimentOptions(
            executable, Path.Combine(root, "guidance-runtime-home"), fixture,
            Path.Combine(root, "guidance-sessions"), "gpt-6.1-sol",
            "https://provider.example.invalid", "GARSAZA_AI_SESSION_TOKEN", 45, null, null)
        { DirectProvider = true, DeveloperInstructions = instructions }, () => "not-used-offline-fixture-key");

        // Passing null stands for a thread with no saved session, which the check below expects to
        // carry an ephemeral key and no threadId.
        var firstParameters = client.BuildThreadParameters(null);
        // One timestamp is used for both time fields of the session, so the test does not depend
        // on the clock moving.
        var now = DateTimeOffset.UtcNow;
        // Resuming with an existing thread id must carry the instructions again and drop the
        // ephemeral flag that a fresh thread gets.
        var resumedSession = new CodexExperimentSession(Guid.NewGuid().ToString("N"), "legacy",
            fixture, "old-thread-id", null, "idle", now, now, null);
        // The session's stored thread id, "old-thread-id", is the value the resumed parameters
        // must repeat as threadId.
        var resumedParameters = client.BuildThreadParameters(resumedSession);
        check((string)firstParameters["developerInstructions"] == instructions &&
            !firstParameters.ContainsKey("threadId") && firstParameters.ContainsKey("ephemeral"));
        check((string)resumedParameters["developerInstructions"] == instructions &&
            (string)resumedParameters["threadId"] == "old-thread-id" &&
            !resumedParameters.ContainsKey("ephemeral"));
        // Building the parameters must not start a session, mark the client busy, or touch the
        // workspace guidance.
        check(client.Session == null && !client.IsBusy &&
            File.ReadAllText(guidance) == "updated packaged guidance");

        // Collects, in run order, the name of each assertion that passes; it becomes the returned
        // array.
        var assertions = new List<string>();
        // Each Assert below matches phrases against this local rules text, so it has to stay in
        // step with the text EngineeringInstructions.Build emits.
        var rules = "工程任务执行与工具选择：\r\n" +
            "1. 在开始软件操作前，先向用户可见地给出简短方案，说明尺寸依据、主要步骤、目标软件、目标文件和验收办法。" +
            "普通已授权可逆操作在方案发出后自主继续，无需等待方案确认或逐点击审批。" +
            "只在缺失或冲突的关键尺寸才集中询问，等待期间继续不依赖该尺寸的工作，不能自行编造尺寸；" +
            "先读取已持久化的问题、答案和来源，不重复询问已知值。\r\n" +
            "2. 原生参数任务先发现 engineering_capabilities 并核对当前 tools/list。" +
            "只有用户允许 API 且实际工具提供原生草图、拉伸、孔、参数读改、关联图纸和保存重开能力时，才优先采用经过验证的原生 API。" +
            "工具发现、授权及当前版本缺一不可，不把安装技能或存在文件当成能力验证；" +
            "不自动开启原先未授权的 capability flag，不添加任意命令执行入口。\r\n" +
            "3. 可见执行使用 engineering_native_code，生成受支持的 C# 动作代码，由 Host 校验、编译并通过 AutoCAD/SolidWorks COM API 操作独立文档。" +
            "engineering_capabilities.nativeActionCode 独立报告此 Host 入口的授权与 helperVerified；" +
            "原始 solidworks_* MCP 工具被禁用不代表 Host 原生入口未授权，不据此拒绝已授权的 SolidWorks 任务。" +
            "模型不得通过 shell、宏、SendCommand 或修改控制文件绕过动作入口。" +
            "逐步刷新软件并展示阶段进度；原生 API 可见变化不表述为鼠标 GUI 操作。" +
            "AutoCAD 当前只产出二维 DWG，厚度是说明文字，不能称为已创建三维实体或通孔实体；SolidWorks 才创建并核验三维通孔。" +
            "成果清单的 geometryValidated=false 仅表示清单工具不做几何验证，不能覆盖原生入口已完成的真实几何读回结论。" +
            "软件未知、未安装或工具未就绪时如实说明。\n" +
            "4. 不得用预制 STEP 导入替代原生草图、拉伸、孔或关联图纸。" +
            "API 和 GUI 路径都要保存原生 DWG、SLDPRT、SLDDRW 等文件，独立读取真实尺寸与特征，再关闭重开核验；" +
            "仅文件存在不等于已完成重开核验。" +
            "模型和图纸的版本必须绑定当前参数和来源，改变孔距后旧结果立即失效，不只修改图纸显示文字。\r\n" +
            "5. 开始修改前由既有项目服务持久化执行意图、operationId 和预期版本。同 ID 同输入幂等，不同输入报冲突。" +
            "超时、失焦、停止或重启后先读取实际文件及日志，执行是否完成未知时标记 recovery_required，不自动重放修改，不绕过停止或接管。" +
            "已经保存的答案保留，即使旧 runtime request 失效也不重新问相同问题。\r\n" +
            "6. 测试器或用户预先打开了应用，不能宣称模型自主启动的端到端流程已验证。" +
            "离线测试、合成 fixture、工具单次成功和图片不替代正式 GUI 模型工具闭环。" +
            "按本次范围说明实际核验的尺寸、特征和关联图纸，保留失败和未完成项，不宣称普遍可靠或制造批准。";
        // A failed assertion throws at once with its name, so the checks stop at the first miss; a
        // pass is reported and recorded.
        void Assert(string name, bool passed)
        {
            // The exception ends the whole RunAsync, so the caller receives an IOException instead
            // of a false result through the callback.
            if (!passed)
                throw new IOException("OFFLINE_ASSERTION_FAILED_ENGINEERING_WORKFLOW_" + name);
            // Every pass goes to the callback as well, so callback passes and returned names stay
            // in step for the assertions.
            check(true);
            assertions.Add(name);
        }

        Assert("VISIBLE_PLAN_BEFORE_APPLICATION_ACTIONS", rules.Contains(
            "在开始软件操作前，先向用户可见地给出简短方案", StringComparison.Ordinal) &&
            new[] { "尺寸依据", "主要步骤", "目标软件", "目标文件", "验收办法" }.All(value =>
                rules.Contains(value, StringComparison.Ordinal)));
        Assert("AUTHORIZED_REVERSIBLE_WORK_CONTINUES_AUTONOMOUSLY", rules.Contains(
            "普通已授权可逆操作在方案发出后自主继续", StringComparison.Ordinal) &&
            rules.Contains("无需等待方案确认或逐点击审批", StringComparison.Ordinal));
        // All returns true only when every listed phrase is found, so a single missing phrase
        // fails the assertion.
        Assert("REAL_APPLICATION_DISCOVERY_AND_NATIVE_GUI_SEQUENCE", new[]
        {
            "engineering_native_code", "AutoCAD/SolidWorks COM API", "操作独立文档",
            "engineering_capabilities.nativeActionCode", "helperVerified", "不据此拒绝已授权的 SolidWorks 任务"
        }.All(value => rules.Contains(value, StringComparison.Ordinal)));
        Assert("STANDARD_CAD_COMMANDS_AND_COORDINATES_ARE_NATIVE_UI", rules.Contains(
            "模型不得通过 shell、宏、SendCommand 或修改控制文件绕过动作入口",
            StringComparison.Ordinal));
        // All three phrases must be present, linked with &&, so dropping any one clause from the
        // rules fails this assertion.
        Assert("PREFABRICATED_IMPORT_CANNOT_REPLACE_VISIBLE_MODELING", rules.Contains(
            "不得用预制 STEP 导入替代原生草图、拉伸、孔或关联图纸",
            StringComparison.Ordinal) && rules.Contains("独立读取真实尺寸与特征", StringComparison.Ordinal)
            && rules.Contains("API 和 GUI 路径都要保存原生", StringComparison.Ordinal));
        // The file-type names are plain substring matches, so they pass if they appear anywhere in
        // the rules text.
        Assert("SAVE_NATIVE_REOPEN_AND_VALIDATE_ACTUAL_GEOMETRY", new[]
        {
            "DWG", "SLDPRT", "SLDDRW", "关闭重开核验", "真实尺寸与特征", "不等于已完成重开核验"
        }.All(value => rules.Contains(value, StringComparison.Ordinal)));
        // The four phrases come from two separate rules, asking about dimensions and reporting
        // missing software, and all of them must be present.
        Assert("MISSING_DIMENSIONS_AND_UNAVAILABLE_APPLICATIONS_STAY_HONEST",
            rules.Contains("关键尺寸才集中询问", StringComparison.Ordinal) &&
            rules.Contains("继续不依赖该尺寸的工作", StringComparison.Ordinal) &&
            rules.Contains("不能自行编造尺寸", StringComparison.Ordinal) &&
            rules.Contains("软件未知、未安装或工具未就绪时如实说明", StringComparison.Ordinal));
        // Both halves of the sentence about a pre-opened application are checked apart, so
        // rewording either half fails the assertion.
        Assert("PREOPENED_TEST_APPLICATION_IS_NOT_AUTONOMOUS_START_PROOF",
            rules.Contains("测试器或用户预先打开了应用", StringComparison.Ordinal) &&
            rules.Contains("不能宣称模型自主启动的端到端流程已验证", StringComparison.Ordinal));
        // The rules must reach both the built instructions and the developer instructions of the
        // first and resumed threads.
        Assert("WORKFLOW_REACHES_START_RESUME_WITH_GENERAL_TOOL_CHOICE",
            instructions.Contains(rules, StringComparison.Ordinal) &&
            ((string)firstParameters["developerInstructions"]).Contains(rules, StringComparison.Ordinal) &&
            ((string)resumedParameters["developerInstructions"]).Contains(rules, StringComparison.Ordinal) &&
            instructions.Contains("原生软件执行模式：Computer Use 已移除，不使用鼠标键盘、截图找控件或发送命令字符串。" +
                "客户可查看目标软件中的真实图元和特征变化。" +
                "原生操作只针对当前任务新建的文档，停止后先读回，不盲目重放。", StringComparison.Ordinal));
        // The bare engineering_capabilities check also matches the longer
        // engineering_capabilities.nativeActionCode phrase, so it passes as long as either form
        // appears.
        Assert("NATIVE_API_REQUIRES_USER_ALLOWANCE_AND_DISCOVERED_CAPABILITY",
            rules.Contains("只有用户允许 API", StringComparison.Ordinal) &&
            rules.Contains("engineering_capabilities", StringComparison.Ordinal) &&
            rules.Contains("tools/list", StringComparison.Ordinal) &&
            rules.Contains("不自动开启原先未授权的 capability flag", StringComparison.Ordinal));
        // Checks the two phrases about progress display and how native API changes are described.
        Assert("EXPLICIT_GUI_TASK_RETAINS_VISIBLE_NATIVE_OPERATIONS",
            rules.Contains("逐步刷新软件并展示阶段进度", StringComparison.Ordinal) &&
            rules.Contains("原生 API 可见变化不表述为鼠标 GUI 操作", StringComparison.Ordinal));
        // These phrases are spread over rules 1, 4 and 5, so this one assertion covers several
        // separate parts of the text.
        Assert("ANSWERS_PERSIST_OLD_RESULTS_EXPIRE_NO_UNCERTAIN_REPLAY", new[]
        {
            "不重复询问已知值", "旧结果立即失效", "recovery_required", "不自动重放修改",
            "已经保存的答案保留"
        }.All(value => rules.Contains(value, StringComparison.Ordinal)));
        // The names of the passed assertions are returned in the order they ran.
        return [.. assertions];
    }
}
