/*
 * Validates parameters for two kinds of generated part, a flat blank plate and a revolved
 * cylinder-or-cone envelope, and checks the JSON result returned by the native modeller against
 * them. Validate checks input, Change derives a parameter set with one new dimension, and
 * AddChangeTarget copies that dimension into a change request. ValidateEvidence re-runs Validate,
 * then the shared Common checks on status, artifact path and hash, then per-kind dimension,
 * volume, topology, extent and feature-tree checks. Rule failures throw IOException with a code
 * string, while a missing or wrongly typed property throws from System.Text.Json instead.
 */
using System;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garsaza.Client.Core.Workspace;

namespace Garsaza.Client.Core.Engineering.Parts;

/// <summary>
/// Base for one part kind: subclasses supply identifiers and kind-specific rules, and the protected
/// helpers hold the checks shared by every kind.
/// </summary>
public abstract class PartDefinition
{
    public abstract string Kind { get; }
    public abstract string Tool { get; }
    public abstract string Folder { get; }
    public abstract string CreateAction { get; }
    public abstract string ChangeAction { get; }
    public abstract void Validate(JsonElement parameters);
    /// <summary>
    /// Returns a new parameter object with one dimension replaced by value and the rest copied from
    /// source; the result is not validated here.
    /// </summary>
    public abstract JsonElement Change(JsonElement source, double value);
    public abstract void ValidateEvidence(JsonElement native, JsonElement parameters, WorkspaceScope scope);
    public abstract void AddChangeTarget(JsonObject request, JsonElement parameters);
    /// <summary>
    /// Requires an object whose property count equals the field count and whose every name is in
    /// fields, so extra or unknown properties fail.
    /// </summary>
    protected static void Exact(JsonElement value, params string[] fields)
    {
        if (value.ValueKind != JsonValueKind.Object || value.EnumerateObject().Count() != fields.Length || value.EnumerateObject().Any(p => !fields.Contains(p.Name))) throw new IOException("PART_PARAMETERS_INVALID");
    }
    /// <summary>
    /// Accepts finite numbers from 1 to max inclusive, so for max 1000 both 1 and 1000 pass while
    /// 0.5, NaN and 1000.1 fail.
    /// </summary>
    protected static double Range(JsonElement value, string name, double max)
    {
        var number=value.GetProperty(name).GetDouble();
        if(!double.IsFinite(number) || number<1 || number>max) throw new IOException("DIMENSION_OUT_OF_RANGE");
        return number;
    }
    /// <summary>
    /// Uses an absolute tolerance of 0.01 by default; the key is appended to the error code to show
    /// which value differed.
    /// </summary>
    protected static void Close(JsonElement value,string key,double expected,double tolerance=.01)
    {
        var actual=value.GetProperty(key).GetDouble();
        if(!double.IsFinite(actual)||Math.Abs(actual-expected)>tolerance) throw new IOException("NATIVE_EVIDENCE_MISMATCH:"+key);
    }
    protected static void Need(bool condition,string code="NATIVE_EVIDENCE_INVALID")
    {
        if(!condition) throw new IOException(code);
    }
    protected (JsonElement Version,JsonElement Evidence) Common(JsonElement native,WorkspaceScope scope,string reference)
    {
        Need(native.GetProperty("ok").GetBoolean()&&native.GetProperty("status").GetString()=="succeeded"&&native.GetProperty("originalSessionPreserved").GetBoolean());
        var version=native.GetProperty("version");var evidence=native.GetProperty("evidence");
        Need(version.GetProperty("geometryKind").GetString()==Kind,"NATIVE_EVIDENCE_INVALID");
        var path=version.GetProperty("filePath").GetString()!;
        var full=scope.Resolve(Path.GetRelativePath(scope.Root,path));
        // Appending the separator stops a sibling folder whose name merely starts with operations
        // from passing the prefix test.
        var ops=scope.Resolve(Path.Combine("data",Folder,"operations"))+Path.DirectorySeparatorChar;
        // Because && short-circuits, the file is hashed only once the path lies under the
        // operations folder, ends in .sldprt and matches the evidence artifact; its computed hash
        // must equal the sha256 in both version and evidence.
        Need(full.StartsWith(ops,StringComparison.OrdinalIgnoreCase)&&full.EndsWith(".sldprt",StringComparison.OrdinalIgnoreCase)&&evidence.GetProperty("artifact").GetString()==path&&evidence.GetProperty("sha256").GetString()==version.GetProperty("sha256").GetString()&&PlatePlanStore.HashFile(full)==version.GetProperty("sha256").GetString(),"NATIVE_ARTIFACT_INVALID");
        // reference is the kind-specific identifier key; each identity string must be non-empty
        // and shorter than 90000 characters.
        foreach (var key in new[]{reference,"sketchReference","configuration"})
        {
            var value=version.GetProperty(key).GetString();
            Need(value!=null&&value.Length>0&&value.Length<90000,"NATIVE_IDENTITY_INVALID");
        }
        foreach (var key in new[]{"savedReopened","drivingDimensionsWritable","persistentReferenceResolved"})Need(evidence.GetProperty(key).GetBoolean());
        Need(evidence.GetProperty("bodies").GetInt32()==1&&evidence.GetProperty("rebuildStatus").GetInt32()==0,"NATIVE_EVIDENCE_INVALID");
        var states=evidence.GetProperty("sketchConstraintStates").EnumerateArray().ToArray();
        Need(states.Length==1&&states[0].GetInt32()==3,"NATIVE_EVIDENCE_INVALID");
        return (version,evidence);
    }
    /// <summary>
    /// The length check is needed because Zip stops at the shorter array and would otherwise ignore
    /// surplus or missing values.
    /// </summary>
    protected static void Extrema(JsonElement evidence,double[] expected)
    {
        var actual=evidence.GetProperty("extremaMm").EnumerateArray().Select(x=>x.GetDouble()).ToArray();
        Need(actual.Length==expected.Length&&actual.Zip(expected).All(p=>double.IsFinite(p.First)&&Math.Abs(p.First-p.Second)<=.01),"NATIVE_COORDINATES_INVALID");
    }
    /// <summary>
    /// Contains is a substring test, so a prohibited entry such as Cut rejects any type name that
    /// includes it.
    /// </summary>
    protected static void Features(JsonElement evidence,string feature,string[] prohibited)
    {
        var tree=evidence.GetProperty("featureTree").EnumerateArray().Select(x=>x.GetProperty("type").GetString()).ToArray();
        Need(tree.Count(x=>x==feature)==1&&tree.Count(x=>x=="ProfileFeature")==1&&!tree.Any(x=>prohibited.Any(x.Contains)),"NATIVE_FEATURE_TREE_INVALID");
    }
}

/// <summary>
/// Rectangular plate centred on the origin in X and Y and extruded along Z from 0 to its thickness.
/// </summary>
public sealed class BlankPlateDefinition:PartDefinition
{
    public override string Kind=>"blank_plate";public override string Tool=>"blank_plate";public override string Folder=>"blank-plate-workspace";public override string CreateAction=>"create_blank_plate";public override string ChangeAction=>"change_thickness";
    public override void Validate(JsonElement p){Exact(p,"widthMm","heightMm","thicknessMm");Range(p,"widthMm",1000);Range(p,"heightMm",1000);Range(p,"thicknessMm",100);}
    public override JsonElement Change(JsonElement s,double v)=>JsonSerializer.SerializeToElement(new{widthMm=s.GetProperty("widthMm").GetDouble(),heightMm=s.GetProperty("heightMm").GetDouble(),thicknessMm=v});
    public override void AddChangeTarget(JsonObject request,JsonElement parameters){request["targetThicknessMm"]=parameters.GetProperty("thicknessMm").GetDouble();}
    public override void ValidateEvidence(JsonElement native,JsonElement parameters,WorkspaceScope scope)
    {
        // Parameters are revalidated so evidence is not compared against misshaped or out-of-range
        // input.
        Validate(parameters);
        var (v,e)=Common(native,scope,"bossReference");
        foreach(var k in new[]{"widthMm","heightMm","thicknessMm"}){Close(v,k,parameters.GetProperty(k).GetDouble());Close(e,k,parameters.GetProperty(k).GetDouble());}
        // Hole or margin fields in the version mark a different geometry and fail.
        Need(!v.TryGetProperty("holeMm",out _)&&!v.TryGetProperty("marginMm",out _),"NATIVE_GEOMETRY_KIND_INVALID");
        var width=parameters.GetProperty("widthMm").GetDouble();var height=parameters.GetProperty("heightMm").GetDouble();var thickness=parameters.GetProperty("thicknessMm").GetDouble();
        // The native length and width dimensions map to plate width and height. Volume uses a
        // relative tolerance of one millionth: 100 x 50 x 10 gives 50000 mm3 with tolerance 0.05.
        Close(e,"dimensionMm",thickness);Close(e,"lengthDimensionMm",width);Close(e,"widthDimensionMm",height);Close(e,"volumeMm3",width*height*thickness,width*height*thickness*.000001);
        // Counts for a plain box: six planar faces, twelve edges, eight vertices and no
        // cylindrical faces.
        foreach(var c in new System.Collections.Generic.Dictionary<string,int>{["cylinders"]=0,["planarFaces"]=6,["faces"]=6,["edges"]=12,["vertices"]=8}) Need(e.GetProperty(c.Key).GetInt32()==c.Value,"NATIVE_EVIDENCE_INVALID");
        // Expected extents are minimum X, Y, Z then maximum X, Y, Z, so 100 x 50 x 10 gives
        // [-50,-25,0,50,25,10].
        Extrema(e,new[]{-width/2,-height/2,0,width/2,height/2,thickness});Features(e,"Extrusion",new[]{"Cut","Imported","Hole"});
    }
}

/// <summary>
/// Solid of revolution about Y, either a cylinder or a cone whose upper diameter exceeds the lower.
/// </summary>
public sealed class EnvelopeDefinition:PartDefinition
{
    public override string Kind=>"revolved_envelope";public override string Tool=>"envelope";public override string Folder=>"revolved-workspace";public override string CreateAction=>"create_revolved_envelope";public override string ChangeAction=>"change_height";
    /// <summary>
    /// Any profile other than cylinder or cone fails; lower 10 and upper 20 is a valid cone, while
    /// 20 and 10 fails.
    /// </summary>
    public override void Validate(JsonElement p){Exact(p,"profile","lowerDiameterMm","upperDiameterMm","heightMm");var lower=Range(p,"lowerDiameterMm",10000);var upper=Range(p,"upperDiameterMm",10000);Range(p,"heightMm",20000);var profile=p.GetProperty("profile").GetString();Need(profile=="cylinder"?lower==upper:profile=="cone"&&lower<upper,"ENVELOPE_PROFILE_INVALID");}
    public override JsonElement Change(JsonElement s,double v)=>JsonSerializer.SerializeToElement(new{profile=s.GetProperty("profile").GetString(),lowerDiameterMm=s.GetProperty("lowerDiameterMm").GetDouble(),upperDiameterMm=s.GetProperty("upperDiameterMm").GetDouble(),heightMm=v});
    public override void AddChangeTarget(JsonObject request,JsonElement parameters){request["targetHeightMm"]=parameters.GetProperty("heightMm").GetDouble();}
    public override void ValidateEvidence(JsonElement native,JsonElement parameters,WorkspaceScope scope)
    {
        Validate(parameters);var (v,e)=Common(native,scope,"featureReference");var profile=parameters.GetProperty("profile").GetString();
        Need(v.GetProperty("profile").GetString()==profile&&e.GetProperty("profile").GetString()==profile);
        foreach(var k in new[]{"lowerDiameterMm","upperDiameterMm","heightMm"}){Close(v,k,parameters.GetProperty(k).GetDouble());Close(e,k,parameters.GetProperty(k).GetDouble());}
        // Frustum volume pi*h*(d1^2+d1*d2+d2^2)/12; when d1==d2 it reduces to the cylinder
        // pi*d^2*h/4. Example: d1=d2=10, h=20 gives pi*20*300/12 = 500*pi, about 1570.8 mm3.
        var d1=parameters.GetProperty("lowerDiameterMm").GetDouble();var d2=parameters.GetProperty("upperDiameterMm").GetDouble();var height=parameters.GetProperty("heightMm").GetDouble(); var volume=Math.PI*height*(d1*d1+d1*d2+d2*d2)/12;
        // Expected topology is two planar faces plus one side face, counted as a cylinder or a
        // cone according to the profile.
        Close(e,"volumeMm3",volume,volume*.000001);Need(e.GetProperty("faces").GetInt32()==3&&e.GetProperty("planarFaces").GetInt32()==2&&e.GetProperty("cylinders").GetInt32()==(profile=="cylinder"?1:0)&&e.GetProperty("cones").GetInt32()==(profile=="cone"?1:0),"NATIVE_EVIDENCE_INVALID");
        // The upper diameter is never smaller than the lower, so it sets the X and Z extents while
        // Y runs from 0 to height: d1=10, d2=20, h=30 gives [-10,0,-10,10,30,10].
        Extrema(e,new[]{-d2/2,0,-d2/2,d2/2,height,d2/2});Features(e,"Revolution",new[]{"Imported","Cut","Hole","Extrusion"});
    }
}
