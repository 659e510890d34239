/*
 * Runs a self-check of task log projection and syncing in a fresh directory, then returns a
 * summary with the name of each check that passed. It first passes hand-built events through
 * TaskLogSync.Project to check states, error codes and that a marker secret never shows up in the
 * output. It then drives TaskLogSync with an in-memory transport that throws while offline and,
 * once online, accepts every event id it is sent. The second sync instance opens the same root, so
 * it picks up the queue the first one left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Garsaza.Client.Core.Experiment;

namespace Garsaza.Client.Desktop.Experiment;

internal static class TaskLogChecks {
    internal static async Task<object> RunAsync(string root){
        var passed=new List<string>();
        // The root must not exist yet, so queue files from an earlier run cannot change the
        // pending counts.
        if(Directory.Exists(root))throw new IOException("Use a fresh test directory");
        var settings=new ExperimentUiSettings("",root,"test","fixture-token","","a",DateTimeOffset.UtcNow.AddHours(1),"customer_session","","",null,null,"https://fixture.invalid/v1");
        string task=new string('a',32);var secret="sk-private-do-not-upload";
        // Every event carries the secret in a constructor field as well as in payload text, so the
        // serialization checks catch a leak from either place.
        CodexExperimentEvent Ev(string method,object payload)=>new(method,"thread","turn","item",secret,null,JsonSerializer.SerializeToElement(payload),DateTimeOffset.UtcNow);
        // Assert throws IOException with the check's name on the first false check, so a name is
        // added to passed only when all earlier checks held.
        void Assert(bool value,string name){if(!value)throw new IOException(name);passed.Add(name);}
        var failed=Ev("item/completed",new{item=new{type="commandExecution",phase="operation",text=secret,output=secret,exitCode=9}});
        var projected=TaskLogSync.Project(new string('d',32),task,failed);
        Assert(projected?.state=="failed"&&projected.exitCode==9&&projected.errorCode=="COMMAND_FAILED","failed_command_not_success");
        Assert(!JsonSerializer.Serialize(projected).Contains(secret),"raw_commands_output_text_omitted");
        var mcpSuccess=Ev("item/completed",new{item=new{type="mcpToolCall",server="mcp",text=secret,status="completed",result=new{isError=true,text=secret}}});
        var mcp=TaskLogSync.Project(new string('d',32),task,mcpSuccess);
        Assert(mcp?.tool=="other"&&mcp.state=="failed","tool_error_and_unknown_name_sanitized");
        Assert(TaskLogSync.Project(new string('d',32),task,Ev("item/agentMessage/delta",new{delta=secret}))==null,"chat_not_collected");
        var quota=TaskLogSync.Project(new string('d',32),task,Ev("turn/completed",new{turn=new{type="turn",status="failed",error=new{message="QUOTA_INSUFFICIENT "+secret}}}));
        Assert(quota?.errorCode=="ACCOUNT_QUOTA","quota_error_classified");
        bool online=false;
        var sent=new List<string>();
        // While online is false it throws HttpRequestException. Otherwise it records the
        // serialized body and acknowledges every eventId in its events array.
        Task<JsonElement> Transport(string token,object body,CancellationToken ct){
            if(!online)throw new HttpRequestException("offline");
            sent.Add(JsonSerializer.Serialize(body));
            var ids=JsonSerializer.SerializeToElement(body).GetProperty("events").EnumerateArray().Select(e=>e.GetProperty("eventId").GetString()).ToArray();
            return Task.FromResult(JsonSerializer.SerializeToElement(new{acceptedEventIds=ids}));
        }
        ExperimentUiSettings Settings()=>settings;
        var sync=new TaskLogSync(root,Settings,Transport,false);
        try{
            // The same event is recorded twice, and only one pending entry is expected.
            sync.Record(TaskLogSync.Owner(settings),task,failed);sync.Record(TaskLogSync.Owner(settings),task,failed);
            Assert(JsonSerializer.SerializeToElement(sync.Status()).GetProperty("pending").GetInt32()==1,"local_duplicate_dedup");
            await sync.FlushAsync(CancellationToken.None);
            Assert(JsonSerializer.SerializeToElement(sync.Status()).GetProperty("pending").GetInt32()==1,"offline_retains_queue");
        }finally{await sync.DisposeAsync();}
        // A new instance on the same root acts as a restart and reads the queue written by the
        // first instance.
        sync=new TaskLogSync(root,()=>settings,Transport,false);
        try{
            // The queue was recorded for account "a", so a flush after switching to "b" must send
            // nothing.
            online=true;var original=settings;settings=settings with{Account="b"};
            await sync.FlushAsync(CancellationToken.None);Assert(sent.Count==0,"account_switch_never_uploads_previous_user_queue");
            settings=original;sync.SetEnabled(false);await sync.FlushAsync(CancellationToken.None);Assert(sent.Count==0,"disabled_prevents_upload");
            sync.SetEnabled(true);await sync.FlushAsync(CancellationToken.None);
            // After restoring the settings and re-enabling, exactly one body without the secret is
            // expected, and its acknowledgment should leave zero pending.
            Assert(sent.Count==1&&!sent[0].Contains(secret)&&JsonSerializer.SerializeToElement(sync.Status()).GetProperty("pending").GetInt32()==0,"restart_resumes_original_user_and_ack_deletes");
        }finally{await sync.DisposeAsync();}
        // secret_upload_observed and task_log_network_type are fixed false literals in the
        // returned object.
        return new{ok=true,passed,secret_upload_observed=false,task_log_network_type=false};
    }
}
