using TorvaRix.UtilitySuiteInstaller.Core;

// Builds a payload of two components, plans and installs them into a fresh target folder, inspects the
// target's ownership ledger, then uninstalls and shows that the target is left as it was.
var work = Path.Combine(Path.GetTempPath(), "suite-example-" + Guid.NewGuid().ToString("N"));
var payload = Path.Combine(work, "payload");
var target = Directory.CreateDirectory(Path.Combine(work, "target")).FullName;
SuiteComponent Component(string id, params string[] files)
{
    foreach (var file in files)
    {
        var path = Path.Combine(payload, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "payload of " + file);
    }
    return new(id, id, files.Select(f => new SuiteFile(f, SuiteEngine.HashFile(Path.Combine(payload, f)), new FileInfo(Path.Combine(payload, f)).Length, "1.0", null, null)).ToList(), false);
}
var manifest = new SuiteManifest("example-1", "test", [Component("PotPlayer", "PotPlayer/PotPlayer.exe", "PotPlayer/Skins/Default.dll"), Component("IconArrange", "IconArrange/IconArrange.exe")]);
string[] selected = ["PotPlayer", "IconArrange"];

var plan = SuiteEngine.Plan(manifest, payload, target, selected);
Console.WriteLine($"plan: {string.Join(", ", plan.SelectedComponents)}, {plan.FileCount} files");
foreach (var notice in plan.Notices) Console.WriteLine($"  {notice.Component} {notice.Path}: {notice.Code}");
var installed = SuiteEngine.Install(manifest, payload, target, selected);
Console.WriteLine($"install: {installed.Status}");
foreach (var file in Directory.GetFiles(target, "*", SearchOption.AllDirectories).OrderBy(f => f)) Console.WriteLine("  " + file.Substring(target.Length + 1));
var inspected = SuiteEngine.Inspect(target);
Console.WriteLine($"inspect: {inspected.Status}, owned components {string.Join(", ", inspected.Components)}");
var removed = SuiteEngine.Uninstall(target);
Console.WriteLine($"uninstall: {removed.Status}");
var left = Directory.GetFiles(target, "*", SearchOption.AllDirectories).Where(f => !f.Substring(target.Length + 1).StartsWith(SuiteEngine.MetadataDirectory)).ToArray();
Console.WriteLine($"component files left in the target: {left.Length}");
Directory.Delete(work, true);
return installed.Status == "completed" && removed.Status == "completed" && left.Length == 0 ? 0 : 1;
