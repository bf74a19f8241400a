/*
 * These tests cover the OEM menu setup. OemMenuHeaderFile repairs the partial-menu list inside a
 * zipped menu file, OemProfilePartialMenu refreshes the profile's copy of the partial menu, and
 * two decision tables choose whether to repair, load or reload it. Each test instance gets its own
 * temp folder, which Dispose deletes.
 */
using System.IO.Compression;
using System.Text;
using jalnenex.Initialization;
using Xunit;

namespace Program.Tests.Initialization;

public class OemMenuRepairTests : IDisposable
{
    /// <summary>
    /// This is the bare file name the partial menu must be listed under.
    /// </summary>
    private const string Partial = "oem.cuix";
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("oemmenu").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The method builds a zip file with one Header.cui entry holding a namespaced Header, with one
    /// PartialMenuFile element for each given entry. The writer is declared after the zip, so it is
    /// disposed first and its text is flushed before the archive closes.
    /// </summary>
    private string MakeCuix(string name, params string[] entries)
    {
        string path = Path.Combine(_dir, name);
        var items = string.Concat(entries.Select(e => "<PartialMenuFile>" + e + "</PartialMenuFile>"));
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var writer = new StreamWriter(zip.CreateEntry("Header.cui").Open(), Encoding.UTF8);
        writer.Write("<Header xmlns=\"urn:cui\"><CommonItems>" + items + "</CommonItems></Header>");
        return path;
    }

    [Fact]
    public void Repair_leaves_the_partial_listed_once_by_bare_name_and_keeps_a_backup()
    {
        // The list holds an entry the predicate drops, a path form of the partial, two bare copies
        // and one unrelated entry. After repair, keep.cuix stays and the partial appears once by
        // bare name.
        string main = MakeCuix("main.cuix", "other/old-oem.cuix", "keep.cuix", "some/dir/" + Partial, Partial, Partial);
        var log = new List<string>();

        // The last argument picks extra entries to remove. The log gets the repair's messages.
        bool repaired = OemMenuHeaderFile.Repair(main, Partial, log.Add, e => e.Contains("old-oem"));

        Assert.True(repaired);
        Assert.Equal(new[] { "keep.cuix", Partial }, OemMenuHeaderFile.ReadPartialMenuEntries(main));
        // The backup keeps all five original entries.
        Assert.Equal(5, OemMenuHeaderFile.ReadPartialMenuEntries(main + OemMenuHeaderFile.BackupSuffix)!.Count);
        // No temporary repair file is left next to the menu file.
        Assert.False(File.Exists(main + ".firecad-repair.tmp"));
    }

    [Fact]
    public void Repair_replaces_a_path_entry_or_adds_a_missing_one_and_skips_a_correct_list()
    {
        string withPath = MakeCuix("path.cuix", "a/b/" + Partial, "x/" + Partial);
        string empty = MakeCuix("empty.cuix");
        string correct = MakeCuix("correct.cuix", "keep.cuix", Partial);
        byte[] before = File.ReadAllBytes(correct);

        // Path-form entries collapse to one bare name, and an empty list gets the name added. Both
        // return true.
        Assert.True(OemMenuHeaderFile.Repair(withPath, Partial, _ => { }));
        Assert.True(OemMenuHeaderFile.Repair(empty, Partial, _ => { }));
        // A list that is already correct returns false. The file stays byte for byte the same and
        // no backup is made.
        Assert.False(OemMenuHeaderFile.Repair(correct, Partial, _ => { }));

        Assert.Equal(new[] { Partial }, OemMenuHeaderFile.ReadPartialMenuEntries(withPath));
        Assert.Equal(new[] { Partial }, OemMenuHeaderFile.ReadPartialMenuEntries(empty));
        Assert.True(OemMenuHeaderFile.IsCorrect(empty, Partial));
        Assert.Equal(before, File.ReadAllBytes(correct));
        Assert.False(File.Exists(correct + OemMenuHeaderFile.BackupSuffix));
    }

    [Fact]
    public void Refresh_replaces_a_stale_profile_copy_and_keeps_the_old_one()
    {
        string installed = Path.Combine(_dir, "installed.cuix");
        string profile = Directory.CreateDirectory(Path.Combine(_dir, "Support")).FullName;
        File.WriteAllText(installed, "new menu");
        File.WriteAllText(Path.Combine(profile, Partial), "old menu");
        // A fixed time makes the backup name predictable.
        var now = new DateTime(2024, 3, 3, 14, 5, 9);

        // A profile copy that differs from the installed one is overwritten. The old copy is kept
        // under a name ending in "before-" plus the time, formatted as date, hyphen and time.
        var outcome = OemProfilePartialMenu.Refresh(profile, installed, Partial, null, now);

        Assert.Equal(OemProfilePartialMenu.Outcome.Replaced, outcome);
        Assert.Equal("new menu", File.ReadAllText(Path.Combine(profile, Partial)));
        Assert.Equal("old menu", File.ReadAllText(Path.Combine(profile, Partial + ".before-20240303-140509")));
        // Once the contents match, a second refresh reports AlreadyCurrent and changes nothing.
        Assert.Equal(OemProfilePartialMenu.Outcome.AlreadyCurrent, OemProfilePartialMenu.Refresh(profile, installed, Partial));
    }

    [Fact]
    public void Refresh_creates_no_profile_copy_and_reports_a_missing_installed_one()
    {
        string installed = Path.Combine(_dir, "installed.cuix");
        File.WriteAllText(installed, "menu");

        // A missing profile copy is reported and not created. A missing installed file is reported
        // as NoInstalledCopy.
        Assert.Equal(OemProfilePartialMenu.Outcome.NoProfileCopy, OemProfilePartialMenu.Refresh(_dir, installed, Partial));
        Assert.False(File.Exists(Path.Combine(_dir, Partial)));
        Assert.Equal(OemProfilePartialMenu.Outcome.NoInstalledCopy, OemProfilePartialMenu.Refresh(_dir, Path.Combine(_dir, "none.cuix"), Partial));
    }

    /// <summary>
    /// By the table, a loaded group or a present tab means AlreadyLoaded. With neither, a present
    /// ribbon gives RepairMenu. An unknown group with no tab and no ribbon gives LeaveAlone.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, "AlreadyLoaded")]
    [InlineData(true, false, false, "AlreadyLoaded")]
    [InlineData(false, false, true, "RepairMenu")]
    [InlineData(null, false, true, "RepairMenu")]
    [InlineData(null, false, false, "LeaveAlone")]
    public void Decide_repairs_the_menu_only_when_it_is_known_or_likely_missing(bool? groupLoaded, bool tab, bool ribbon, string expected)
    {
        Assert.Equal(expected, OemMenuDecision.Decide(groupLoaded, tab, ribbon).ToString());
    }

    /// <summary>
    /// By the table, no tab and no ribbon gives LeaveAlone. A ribbon without a tab gives Load. A
    /// tab with another menu present, or with a new version, gives Reload. Neither gives Nothing.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, true, "Load")]
    [InlineData(false, false, true, true, "LeaveAlone")]
    [InlineData(true, false, true, false, "Reload")]
    [InlineData(true, true, false, true, "Reload")]
    [InlineData(true, true, false, false, "Nothing")]
    public void Heal_loads_reloads_or_leaves_the_partial_menu(bool tab, bool ribbon, bool otherMenu, bool newVersion, string expected)
    {
        Assert.Equal(expected, OemMenuHeal.Decide(tab, ribbon, otherMenu, newVersion).ToString());
    }
}
