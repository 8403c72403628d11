using Xunit;

namespace ClientPlugins.Tests;

public class CustomTitleTests : IDisposable
{
    private const string Part = "Plugins.CustomTitle";
    private const string JumpListSetting = "#LocalSettings/JumpListIntegration/IsEnabled";
    private static readonly string DefaultRules = WrittenDefaultRules();
    private readonly TestHost test = new();

    private static string WrittenDefaultRules()
    {
        using var host = new TestHost(Part);
        return File.ReadAllText(Path.Combine(host.Root, "content", Part, "LocalRules.json"));
    }

    public void Dispose() => test.Dispose();

    private string OldRulesPath => Path.Combine(test.Root, "data", "LocalRules.json");
    private string RulesPath => Path.Combine(test.Root, "content", Part, "LocalRules.json");

    private static string Read(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

    private static void WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            Thread.Sleep(100);
    }

    private string Document(string process, string title)
    {
        // The rules arrive through the file watcher once the plug-in has written the default file.
        WaitFor(() => test.Host.GetDocument("notepad", "x - Notepad") != null);
        return test.Host.GetDocument(process, title);
    }

    [Theory]
    [InlineData("default", null, null, "default")]
    [InlineData("old rules", null, null, "old rules")]
    [InlineData("old rules", "default", null, "old rules")]
    [InlineData("old rules", "new rules", "old rules", "new rules")]
    [InlineData(null, "new rules", null, "new rules")]
    [InlineData(null, null, null, "default")]
    public void StartMovesAnOldRulesFileAndWritesTheDefaultOnlyWhereNoFileIs(string oldRules, string rules, string expectedOldRules, string expectedRules)
    {
        string Text(string name) => name == "default" ? DefaultRules : name;
        Directory.CreateDirectory(Path.GetDirectoryName(OldRulesPath)!);
        Directory.CreateDirectory(Path.GetDirectoryName(RulesPath)!);
        if (oldRules != null)
            File.WriteAllText(OldRulesPath, Text(oldRules));
        if (rules != null)
            File.WriteAllText(RulesPath, Text(rules));

        test.Host.LoadPart(Part);

        Assert.Equal((Text(expectedOldRules), Text(expectedRules)), (Read(OldRulesPath), Read(RulesPath)));
    }

    [Fact]
    public void MatchingRuleNamesTheDocument()
    {
        test.Host.LoadPart(Part);

        Assert.Equal("report.txt", Document("NOTEPAD", "report.txt - Notepad"));
        Assert.Null(Document("winword", "report.txt - Notepad"));
        Assert.Null(Document("notepad", "Untitled"));
    }

    [Fact]
    public void RulesFileEditsAreTakenUpAndABrokenEditKeepsTheRulesInForce()
    {
        test.Host.LoadPart(Part);
        Assert.Equal("plan", Document("notepad", "plan - Notepad"));

        File.WriteAllText(RulesPath, """[{"process": "code", "title": "^(?<document>.+) — Editor$"}]""");
        WaitFor(() => test.Host.GetDocument("code", "main.cs — Editor") != null);
        Assert.Equal("main.cs", test.Host.GetDocument("code", "main.cs — Editor"));
        Assert.Null(test.Host.GetDocument("notepad", "plan - Notepad"));

        File.WriteAllText(RulesPath, """[{"process": "code", "title": """);
        Thread.Sleep(1000);
        Assert.Equal("main.cs", test.Host.GetDocument("code", "main.cs — Editor"));
    }

    [Fact]
    public void FileNameResolvesToTheJumpListsFullPathOnlyWhileSwitchedOn()
    {
        var recent = Path.Combine(test.Root, "appdata", "Microsoft", "Windows", "Recent", "AutomaticDestinations");
        Directory.CreateDirectory(recent);
        File.WriteAllText(Path.Combine(recent, "1b4dd67f29cb1962.automaticDestinations-ms"),
            "/home/anna/old/report.txt\t2026-12-01T10:00:00Z\n/home/anna/report.txt\t2026-12-14T09:00:00Z\n/home/anna/plan.txt\t2026-12-14T10:00:00Z\n");
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(test.Root, "appdata"));
        test.Settings.Set(JumpListSetting, (bool?) true);
        test.Host.LoadPart(Part);

        Assert.Equal("/home/anna/report.txt", Document("notepad", "report.txt - Notepad"));
        Assert.Equal("unknown.txt", Document("notepad", "unknown.txt - Notepad"));

        test.Settings.Set(JumpListSetting, (bool?) false);
        Assert.Equal("report.txt", Document("notepad", "report.txt - Notepad"));
    }
}
