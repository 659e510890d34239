/*
 * Drives ProductSkills.Install through a fixture pack built under root, one step after another,
 * each step relying on the home the previous one left. Each expected outcome goes to check as a
 * boolean, and each install that must fail is handed to rejected and awaited. The local Publish
 * rewrites the manifest from the files currently under skills, so an edit followed by Publish is a
 * valid new package, while an edit without it no longer matches the manifest. The order is first
 * install, reinstall, upgrade, user-edit conflict, unregistered file, then the refusals.
 */
using System.Text.Json;

namespace Garsaza.Client.Desktop.Experiment;

internal static class ProductSkillChecks
{
    internal static async Task RunAsync(string root,Action<bool> check,Func<Func<Task>,Task>rejected)
    {
        var fixture=Path.Combine(root,"skill-manager-fixture");var source=Path.Combine(fixture,"engineering-tools");var home=Path.Combine(fixture,"runtime-home");
        var skill=Path.Combine(source,"skills","demo-skill");Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(skill,"references","scope.md"))!);
        File.WriteAllText(Path.Combine(skill,"SKILL.md"),"---\nname: demo-skill\ndescription: Offline fixture skill.\n---\nFirst product version.\n");
        File.WriteAllText(Path.Combine(skill,"references","scope.md"),"Use this reference only when relevant.");var manifestPath=Path.Combine(source,"skill-pack-manifest.json");
        // The read-only source file lets the check below show that the deployed copy, written from
        // bytes, does not carry the attribute.
        var referencePath=Path.Combine(skill,"references","scope.md");File.SetAttributes(referencePath,File.GetAttributes(referencePath)|FileAttributes.ReadOnly);
        Publish("0.4.2.13");
        var first=ProductSkills.Install(source,home);
        var target=Path.Combine(home,"skills","garsaza-product","demo-skill","SKILL.md");
        check(first.Ready&&first.SkillNames.SequenceEqual(new[]{"demo-skill"})&&File.ReadAllText(target)==File.ReadAllText(Path.Combine(skill,"SKILL.md")));
        var deployedReference=Path.Combine(Path.GetDirectoryName(target)!,"references","scope.md");
        check((File.GetAttributes(deployedReference)&FileAttributes.ReadOnly)==0&&(File.GetAttributes(referencePath)&FileAttributes.ReadOnly)!=0);
        // Cleared so that later appends to the source reference succeed.
        File.SetAttributes(referencePath,File.GetAttributes(referencePath)&~FileAttributes.ReadOnly);
        // User and other-provider content is never part of a product replacement.
        var user=Path.Combine(home,"skills","user-created","SKILL.md");Directory.CreateDirectory(Path.GetDirectoryName(user)!);File.WriteAllText(user,"user-created instruction");
        // Kept so the upgrade check can show that the state file was rewritten.
        var stateBefore=File.ReadAllText(Path.Combine(home,"garsaza-product-skills-state.json"));
        check(ProductSkills.Install(source,home).Ready&&File.ReadAllText(user)=="user-created instruction");
        // A read-only deployed file checks that the upgrade can still move the old folder aside
        // and delete it with the staging folder.
        File.SetAttributes(target,File.GetAttributes(target)|FileAttributes.ReadOnly);
        File.AppendAllText(Path.Combine(skill,"SKILL.md"),"Second product version.\n");
        Publish("0.4.2.14");
        var second=ProductSkills.Install(source,home);
        check(second.Ready&&File.ReadAllText(target)==File.ReadAllText(Path.Combine(skill,"SKILL.md"))&&File.ReadAllText(Path.Combine(home,"garsaza-product-skills-state.json"))!=stateBefore);
        // The rewritten target is a new file without the attribute, and no staging folder is left
        // in the home.
        check((File.GetAttributes(target)&FileAttributes.ReadOnly)==0&&!Directory.EnumerateDirectories(home,".garsaza-skill-install-*").Any());
        // A user edit to the deployed skill is a conflict: the edit is kept
        // and the newer package is not applied over it.
        var managedBeforeEdit=File.ReadAllText(target);
        File.AppendAllText(target,"User customization must survive.\n");
        var customized=File.ReadAllText(target);
        File.AppendAllText(Path.Combine(skill,"SKILL.md"),"Third product version.\n");
        Publish("0.4.2.15");
        var conflict=ProductSkills.Install(source,home);
        check(!conflict.Ready&&conflict.Conflicts.SequenceEqual(new[]{"demo-skill"})&&File.ReadAllText(target)==customized&&File.ReadAllText(user)=="user-created instruction");
        // The new package for the conflicting skill is kept under the first 16 characters of the
        // manifest hash.
        check(File.ReadAllText(Path.Combine(home,"garsaza-skill-conflicts",conflict.ManifestSha256[..16],"demo-skill","SKILL.md"))==File.ReadAllText(Path.Combine(skill,"SKILL.md")));
        // Restoring the recorded content makes the deployed skill match the state again, so only
        // the next step's file differs.
        File.WriteAllText(target,managedBeforeEdit);
        // Unregistered files under an otherwise managed skill are also user
        // territory; their presence must halt the install without being deleted.
        var extra=Path.Combine(Path.GetDirectoryName(target)!,"user-notes.txt");File.WriteAllText(extra,"preserve unregistered user file");
        // The extra file is not removed here; the final check expects it to still be in place.
        check(!ProductSkills.Install(source,home).Ready&&File.ReadAllText(extra)=="preserve unregistered user file");
        // Offline package/source/home/link boundaries must fail closed too.
        var unexpected=Path.Combine(skill,"undeclared.md");File.WriteAllText(unexpected,"not in package manifest");
        // An undeclared source file is refused before any staging folder is made.
        await rejected(()=>Task.Run(()=>ProductSkills.Install(source,home)));
        // The unexpected file is removed so later checks exercise their own boundary.
        File.Delete(unexpected);
        // A source file that no longer matches the published manifest is rejected.
        File.AppendAllText(referencePath,"tampered source");
        // Without a new Publish, the appended text no longer matches the manifest's size and hash.
        await rejected(()=>Task.Run(()=>ProductSkills.Install(source,home)));
        // Republishing makes the source valid again, so the next refusals come from the manifest,
        // home or link alone.
        Publish("0.4.2.16");
        var validManifest=File.ReadAllText(manifestPath);
        var pack=JsonSerializer.Deserialize<ProductSkills.Pack>(validManifest);
        // The only entry now climbs out with "..", which the path rule refuses.
        File.WriteAllText(manifestPath,JsonSerializer.Serialize(pack!with{Files=new[]{pack.Files[0]with{Path="skills/demo-skill/../../outside.txt"}}}));
        await rejected(()=>Task.Run(()=>ProductSkills.Install(source,home)));File.WriteAllText(manifestPath,validManifest);
        // A home under the profile's .codex folder is refused before the source is read.
        await rejected(()=>Task.Run(()=>ProductSkills.Install(source,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".codex","runtime-home"))));
        var link=Path.Combine(skill,"linked");var linkTarget=Path.Combine(fixture,"linked-target");Directory.CreateDirectory(linkTarget);var linkCreated=false;
        // Creating a link can fail without the needed rights; the link check is then skipped.
        try{Directory.CreateSymbolicLink(link,linkTarget);linkCreated=true;}catch(Exception x)when(x is UnauthorizedAccessException or IOException or PlatformNotSupportedException){}
        // The link is a reparse point inside the source, so the install is refused; it is then
        // deleted.
        if(linkCreated){await rejected(()=>Task.Run(()=>ProductSkills.Install(source,home)));Directory.Delete(link);}
        // The active deployment and unrelated user content survive rejection.
        check(File.ReadAllText(target)==managedBeforeEdit&&File.ReadAllText(extra)=="preserve unregistered user file");
        void Publish(string version)
        {
            // Each entry is a '/'-separated path relative to source with size and lowercase hex
            // SHA-256, the form Install compares against.
            var descriptors=Directory.GetFiles(Path.Combine(source,"skills"),"*",SearchOption.AllDirectories).Select(path=>new ProductSkills.Entry(Path.GetRelativePath(source,path).Replace('\\','/'),new FileInfo(path).Length,Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant())).ToArray();
            File.WriteAllText(manifestPath,JsonSerializer.Serialize(new ProductSkills.Pack("garsaza-engineering-skills",version,new[]{new ProductSkills.Skill("demo-skill","demo-skill","skills/demo-skill/SKILL.md")},new[]{"demo-skill"},descriptors)));
        }
    }
}
