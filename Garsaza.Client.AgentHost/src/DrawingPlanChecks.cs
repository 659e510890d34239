/*
 * Drives the engineering project adapter through scripted acceptance runs on a throwaway fixture
 * folder and records the outcome. ReadAsync copies one input file into a fresh workspace. It
 * checks that the read tool returns pages without creating task state, claiming understanding or
 * altering the file, that repeated reads agree, and that a file changed after hashing is refused.
 * RunAsync takes a plan through proposal, runtime answers, customer confirmation, optional native
 * CAD runs, plan revisions and negative plan cases, and stops at the first broken expectation.
 * Both write their summary to checks.json under the root and return that same object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garsaza.Client.Core.Tasks;

namespace Garsaza.Client.Desktop.Experiment;

/// <summary>
/// Synthetic, auditable acceptance for the general drawing-plan / adapter-boundary mechanism.
/// These checks do not claim that the current model has read a real drawing.
/// </summary>
internal static class DrawingPlanChecks
{
    /// <summary>
    /// Every failure surfaces as an IOException whose message names the broken contract, or holds
    /// the raw tool response when no pages came back.
    /// </summary>
    internal static async Task<object> ReadAsync(string root,string input,string template)
    {
        // The root must not exist yet, so each run starts from an empty folder; an existing one
        // fails before anything is copied.
        root=Path.GetFullPath(root); if(Directory.Exists(root)) throw new IOException("FRESH_FIXTURE_REQUIRED");
        var workspace=Path.Combine(root,"project");var copied=Path.Combine(workspace,"input",Path.GetFileName(input));
        Directory.CreateDirectory(Path.GetDirectoryName(copied)!);File.Copy(input,copied);var hash=ProductionEngineeringProjectAdapter.HashFile(copied);
        // The session carries the copied file as its only attachment, together with the hash taken
        // right after the copy, so later reads can be compared against it.
        var session=new ExperimentUiSession("read-general","General reader acceptance",workspace,[new ExperimentUiMessage("user","合成读图入口测试",DateTimeOffset.UtcNow)],[new ExperimentUiAttachment(Path.GetFileName(input),copied,hash)],[]);
        var adapter=new ProductionEngineeringProjectAdapter(Path.Combine(root,"host"),()=>template);
        var args=JsonSerializer.SerializeToElement(new{operation="read",path=copied,pageIndex=0,maxPages=1});var read=await adapter.ModelCallAsync(session,"engineering_read_drawing",args);
        // A response without pages is treated as an error reply, and its raw JSON becomes the
        // exception message.
        if(!read.TryGetProperty("pages",out var pages))throw new IOException(read.GetRawText());
        // Reading must leave no task state behind (Read returns null), must report
        // drawingUnderstood as false, and must leave the copy's bytes unchanged.
        if(adapter.Read(session) is not null||read.GetProperty("drawingUnderstood").GetBoolean()||ProductionEngineeringProjectAdapter.HashFile(copied)!=hash)throw new IOException("READ_CONTRACT_FAILED");
        // The same arguments sent twice must give structurally equal JSON.
        var again=await adapter.ModelCallAsync(session,"engineering_read_drawing",args);if(!JsonElement.DeepEquals(read,again))throw new IOException("READ_IDEMPOTENCY_FAILED");
        // Appending text makes the file differ from the hash stored in the attachment, so the
        // third read must return the SOURCE_CHANGED error code.
        File.AppendAllText(copied,"\nfixture mutation");var changed=await adapter.ModelCallAsync(session,"engineering_read_drawing",args);if(changed.GetProperty("error").GetProperty("code").GetString()!="SOURCE_CHANGED")throw new IOException("CHANGED_SOURCE_NOT_REJECTED");
        var result=new{ok=true,input,hashPreserved=true,idempotent=true,changedFileRejected=true,drawingUnderstood=false,pages};
        ProductionEngineeringProjectAdapter.Atomic(Path.Combine(root,"checks.json"),result);return result;
    }

    /// <summary>
    /// When template is null, every native CAD step is skipped, and the configuration provider then
    /// returns a path inside the root instead.
    /// </summary>
    internal static async Task<object> RunAsync(string root,string planFile,string? template=null)
    {
        root=Path.GetFullPath(root);if(Directory.Exists(root))throw new IOException("FRESH_FIXTURE_REQUIRED");Directory.CreateDirectory(root);
        // The object id comes from the root's folder name: a root ending in run7 gives
        // sample-run7. Every command and tool call below targets that id.
        var obj="sample-"+Path.GetFileName(root);var plan=JsonNode.Parse(File.ReadAllText(planFile))!.AsObject();
        // The plan file goes through the same validation as the negative cases further down, so a
        // bad fixture fails before any adapter call.
        DrawingPlanContract.Validate(Element(plan),true);string NativeConfigurationPath()=>template??Path.Combine(root,"unused.json");
        var session=new ExperimentUiSession("general-plan-test","Synthetic drawing-plan acceptance",Path.Combine(root,"project"),[new ExperimentUiMessage("user","合成验收：按照测试方案创建本次原生对象；此测试不证明 AI 读图。",DateTimeOffset.UtcNow)],[],[]);
        Directory.CreateDirectory(session.Workspace);
        var adapter=new ProductionEngineeringProjectAdapter(Path.Combine(root,"host"),NativeConfigurationPath);adapter.NativeProgress+=(_,label)=>Console.Error.WriteLine(label);adapter.EnableTurn(session);
        var checks=new List<string>();
        // Passed labels are appended in order. The first failure throws GENERAL_CHECK_FAILED_ plus
        // the label, so checks only ever lists checks that passed.
        void Check(string label,bool value){if(!value)throw new IOException("GENERAL_CHECK_FAILED_"+label);checks.Add(label);}
        var creation=Element(new{operationId="proposal",objectId=obj,messageIndex=0,attachmentPaths=Array.Empty<string>(),plan});
        var first=await adapter.ModelCallAsync(session,"engineering_propose_drawing_plan",creation);
        if(!first.TryGetProperty("state",out var state))throw new IOException(first.GetRawText());
        // The proposal must carry exactly as many parameters as the plan file and use the
        // drawing-plan profile.
        Check("DYNAMIC_PARAMETERS_WITHOUT_BRACKET_DEFAULTS",state.GetProperty("parameters").GetArrayLength()==plan["parameters"]!.AsArray().Count&&state.GetProperty("profile").GetString()=="drawing-plan");
        Check("MODEL_PROPOSAL_NEVER_CONFIRMS",state.GetProperty("parameters").EnumerateArray().All(p=>p.GetProperty("status").GetString()!="confirmed"));
        // Resending the identical proposal, with the same operationId, must not advance the
        // revision.
        var second=await adapter.ModelCallAsync(session,"engineering_propose_drawing_plan",creation);Check("PROPOSAL_IDEMPOTENT",second.GetProperty("state").GetProperty("revision").GetString()==state.GetProperty("revision").GetString());
        // A code run against the freshly proposed state must be refused, because no parameter is
        // confirmed yet.
        var blocked=await adapter.ModelCallAsync(session,"engineering_native_code",Element(CodeArgs("premature",state)));
        Check("NO_CAD_BEFORE_CUSTOMER_CONFIRMATION",blocked.GetProperty("error").GetProperty("code").GetString()=="PARAMETERS_NOT_CONFIRMED");
        // Exercise the runtime answer port with real-typed strings.
        var unknowns=state.GetProperty("parameters").EnumerateArray().Where(p=>p.GetProperty("value").ValueKind==JsonValueKind.Null).ToArray();
        // Only parameters whose value is JSON null get an answer. Each must map to exactly one
        // question whose first parameter key is its own, or Single throws.
        foreach(var p in unknowns)
        {
            var key=p.GetProperty("key").GetString();var questionId=state.GetProperty("questions").EnumerateArray().Single(q=>q.GetProperty("parameterKeys")[0].GetString()==key).GetProperty("questionId").GetString()!;
            // For a parameter in mm the answer text is "-12.5 mm"; the check below expects the
            // stored value to be -12.5, sign included.
            await adapter.PersistRuntimeAnswerAsync(session,"answer-"+key,questionId,"-12.5 "+p.GetProperty("unit").GetString());
            // State is reloaded after each answer, so that the later confirmation uses current
            // revisions. Value throws if no task state exists.
            var refreshed=adapter.Read(session).Value;state=refreshed;
            Check("SIGNED_RUNTIME_ANSWER_"+key,refreshed.GetProperty("parameters").EnumerateArray().Single(q=>q.GetProperty("key").GetString()==key).GetProperty("value").GetDouble()==-12.5);
        }
        // The keys are captured after the answers. Command confirms exactly this list every time,
        // including after the plan revisions.
        var keys=state.GetProperty("parameters").EnumerateArray().Select(p=>p.GetProperty("key").GetString()!).ToArray();
        state=await Command("confirm",state);
        Check("CUSTOMER_CONFIRMATION_PERSISTED",state.GetProperty("parameters").EnumerateArray().All(p=>p.GetProperty("status").GetString()=="confirmed"));
        // The fixed create_model action, sent against a drawing-plan object with current
        // revisions, must be rejected.
        var generic=await adapter.ModelCallAsync(session,"engineering_native_action",Element(new{requestId="legacy",objectId=obj,revision=state.GetProperty("revision").GetString(),parameterRevision=state.GetProperty("parameterRevision").GetString(),sourceRevision=state.GetProperty("sourceRevision").GetString(),action="create_model"}));
        Check("GENERAL_PLAN_CANNOT_ENTER_FIXED_BRACKET_EXECUTOR",generic.GetProperty("error").GetProperty("code").GetString()=="PLAN_REQUIRES_NATIVE_CODE");
        // Without a template this stays null and is reported as null in the result.
        JsonElement? native=null;
        if(template is not null)
        {
            native=await adapter.ModelCallAsync(session,"engineering_native_code",Element(CodeArgs("native-original",state)));
            ProductionEngineeringProjectAdapter.Atomic(Path.Combine(root,"native-result.json"),native.Value);
            // Verified is the only status accepted from the native run.
            Check("REAL_NATIVE_SAVE_REOPEN",native.Value.GetProperty("status").GetString()=="verified");
            // The run moved the task on: the customer's change below names the revision it left.
            state=native.Value.GetProperty("state");
            var preview=await adapter.ModelCallAsync(session,"engineering_preview_native_result",Element(new{requestId="native-preview",codeRunId="native-original"}));
            ProductionEngineeringProjectAdapter.Atomic(Path.Combine(root,"native-preview-result.json"),preview);
            // Either a previews or a pages property counts as a usable preview.
            Check("CURRENT_NATIVE_RESULT_PREVIEW",preview.TryGetProperty("previews",out _)||preview.TryGetProperty("pages",out _));
            // Adds 10 to the first parameter's value, so the geometry has to differ from the
            // original run.
            var param=state.GetProperty("parameters")[0];var changed=await adapter.CommandAsync(session,new EngineeringCommand(obj,"parameter-change",state.GetProperty("revision").GetString()!,"update_parameter",Element(new{key=param.GetProperty("key").GetString(),value=param.GetProperty("value").GetDouble()+10,unit=param.GetProperty("unit").GetString(),reason="Synthetic native acceptance: geometry must change with the parameter",sourceIds=Array.Empty<string>()})));
            // Changing a parameter moves the task on, so the first code run must now report stale.
            state=changed.State;
            var stale=await adapter.ModelCallAsync(session,"engineering_native_code_status",Element(new{requestId="native-original"}));
            Check("PARAMETER_CHANGE_INVALIDATES_ORIGINAL",stale.GetProperty("status").GetString()=="stale");
            // Previewing the run made before the change must fail with READBACK_FAILED.
            var invalidPreview=await adapter.ModelCallAsync(session,"engineering_preview_native_result",Element(new{requestId="stale-preview",codeRunId="native-original"}));
            Check("STALE_NATIVE_PREVIEW_REJECTED",invalidPreview.GetProperty("error").GetProperty("code").GetString()=="READBACK_FAILED");
            // The changed value needs a fresh confirmation before the second native run is
            // allowed.
            state=await Command("confirm-changed",state);
            var changedResult=await adapter.ModelCallAsync(session,"engineering_native_code",Element(CodeArgs("native-changed",state)));
            ProductionEngineeringProjectAdapter.Atomic(Path.Combine(root,"native-changed-result.json"),changedResult);
            Check("CHANGED_PARAMETER_NATIVE_SAVE_REOPEN",changedResult.GetProperty("status").GetString()=="verified");
            state=changedResult.GetProperty("state");
        }
        // A plan revision becomes a new proposal/confirmation boundary. Known answer values
        // are retained, but still need explicit confirmation.
        var revisedPlan=(JsonObject)plan.DeepClone();revisedPlan["summary"]="修订方案："+plan["summary"]!.GetValue<string>();
        foreach(var p in revisedPlan["parameters"]!.AsArray())p!["value"]=null;
        // expectedRevision comes from the latest state, which is the second native run's state
        // when a template was given.
        var revised=await adapter.ModelCallAsync(session,"engineering_revise_drawing_plan",Element(new{operationId="revision",objectId=obj,expectedRevision=state.GetProperty("revision").GetString(),messageIndex=0,attachmentPaths=Array.Empty<string>(),plan=revisedPlan}));
        if(!revised.TryGetProperty("state",out state))throw new IOException(revised.GetRawText());
        Check("REVISION_REQUIRES_NEW_CONFIRMATION",state.GetProperty("parameters").EnumerateArray().All(p=>p.GetProperty("status").GetString()=="known"));
        // No question may reopen after the revision, because the stored answers still cover the
        // parameters.
        Check("KNOWN_ANSWERS_SURVIVE_PLAN_REVISION",state.GetProperty("questions").EnumerateArray().All(q=>q.GetProperty("status").GetString()!="open"));
        if(template is not null)
        {
            // The revision must also leave the first native run stale.
            var stale=await adapter.ModelCallAsync(session,"engineering_native_code_status",Element(new{requestId="native-original"}));
            Check("PLAN_CHANGE_INVALIDATES_OLD_FILES",stale.GetProperty("status").GetString()=="stale");
        }
        // Only the first sourceCoverage entry is altered, pointing it at a feature id the plan
        // does not define.
        var badCoverage=(JsonObject)plan.DeepClone();badCoverage["sourceCoverage"]![0]!["featureIds"]=new JsonArray("does_not_exist");
        // Only an IOException with this exact message counts as a rejection. Any other message
        // leaves the flag false and fails the check, while other exception types propagate.
        var rejectedCoverage=false;try{DrawingPlanContract.Validate(Element(badCoverage),true);}catch(IOException ex){rejectedCoverage=ex.Message=="PLAN_COVERAGE_INVALID";}
        Check("NONEXISTENT_SOURCE_FEATURE_REJECTED",rejectedCoverage);
        // The added parameter has a value, unit and source, but nothing in the plan uses it.
        var unusedInput=(JsonObject)plan.DeepClone();unusedInput["parameters"]!.AsArray().Add(new JsonObject{["key"]="unusedEditableValue",["label"]="不得出现的无效参数",["value"]=5,["unit"]="mm",["sourceLocation"]="negative fixture"});
        var rejectedUnused=false;try{DrawingPlanContract.Validate(Element(unusedInput),true);}catch(IOException ex){rejectedUnused=ex.Message=="PLAN_UNUSED_PARAMETER";}
        Check("PARAMETERS_MUST_DRIVE_NATIVE_GEOMETRY",rejectedUnused);
        // A second plan revision with an unresolved item must block execution.
        var structured=(JsonObject)revisedPlan.DeepClone();structured["unresolved"]=new JsonArray("测试：缺少侧视图依据");
        // This revision starts from the unconfirmed state left by the previous revision.
        var conflicted=await adapter.ModelCallAsync(session,"engineering_revise_drawing_plan",Element(new{operationId="unresolved",objectId=obj,expectedRevision=state.GetProperty("revision").GetString(),messageIndex=0,attachmentPaths=Array.Empty<string>(),plan=structured}));
        // Confirming first means the only thing left to block the run is the unresolved item,
        // which the expected PLAN_UNRESOLVED code shows.
        state=conflicted.GetProperty("state");state=await Command("confirm-unresolved",state);
        var blockedUnresolved=await adapter.ModelCallAsync(session,"engineering_native_code",Element(CodeArgs("unresolved-native",state)));
        Check("UNRESOLVED_STRUCTURE_BLOCKS_CAD",blockedUnresolved.GetProperty("error").GetProperty("code").GetString()=="PLAN_UNRESOLVED");
        var result=new
        {
            ok=true,checks,currentModelProvenPerception=false,realCadSaveReopenVerified=template is not null,
            explicitCustomerConfirmationRequired=true,realSourceDrawingVerified=false,native
        };
        ProductionEngineeringProjectAdapter.Atomic(Path.Combine(root,"checks.json"),result);return result;
        // Builds a confirm_parameters command from the given state's revision, parameterRevision
        // and sourceRevision and the captured keys, and returns the state the adapter hands back.
        async Task<JsonElement> Command(string op,JsonElement st)=>(await adapter.CommandAsync(session,new EngineeringCommand(obj,op,st.GetProperty("revision").GetString()!,"confirm_parameters",Element(new{parameterRevision=st.GetProperty("parameterRevision").GetString(),sourceRevision=st.GetProperty("sourceRevision").GetString(),parameterKeys=keys})))).State;
        // Every code request sends the same three-line script and the plan's application; only the
        // request id and the revision triple change between calls.
        object CodeArgs(string op,JsonElement st)=>new{requestId=op,objectId=obj,revision=st.GetProperty("revision").GetString(),parameterRevision=st.GetProperty("parameterRevision").GetString(),sourceRevision=st.GetProperty("sourceRevision").GetString(),application=plan["application"]!.GetValue<string>(),code="ctx.BuildPlan();\nctx.CreateDrawing();\nctx.Verify();"};
    }
    /// <summary>
    /// Serializes with the engineering state store's JSON options, so all arguments built here use
    /// the same settings.
    /// </summary>
    internal static JsonElement Element(object v)=>JsonSerializer.SerializeToElement(v,EngineeringStateStore.Json);
}
