/*
 * Checks the installer's decision rules on made-up inputs. The rules covered are conflicts with an
 * existing registration, spotting a missing old source from the exit code and log, msiexec
 * argument text, the running-client check, picking and locating the installed product, and
 * directory overlap.
 */
using System;
using System.IO;
using System.Threading;
using PerceptionInstaller;
using Xunit;

public class RuleTests
{
    private const string Target = "{8EAE6869-BAB0-4C62-A9D4-795792E7139A}";
    private const string Old = "{06C6AF85-C24E-45EE-BDEF-5070D7EBBEA1}";
    private static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "perception"));

    /// <summary>
    /// Builds a registration with the client's name and state 5, unless a test passes another state
    /// or changes a field afterwards.
    /// </summary>
    private static MsiProductRegistration.Product Product(string code, string version, string directory, int state = 5)
    {
        return new MsiProductRegistration.Product { Code = code, Name = "知觉涌现", Version = version, Directory = directory, State = state };
    }

    [Fact]
    public void ConflictBlocksOnlyANewerOrMismatchedRegistration()
    {
        // No registration gives no conflict. A registration with state -1 also gives none, even at
        // a higher 9.0.
        Assert.Null(InstallerUpgrade.DescribeConflict(null, "1.8.20261201.2", "1.8.1088", Target));
        Assert.Null(InstallerUpgrade.DescribeConflict(Product(Target, "9.0", null, -1), "1.8.20261201.2", "1.8.1088", Target));
        // The unparseable version "x" yields the cannot-confirm message. The target code at any
        // version other than the package's 1.8.1088 is an identifier mismatch.
        Assert.Contains("无法确认", InstallerUpgrade.DescribeConflict(Product(Old, "x", null), "1.8.20261201.2", "1.8.1088", Target));
        Assert.Contains("标识不一致", InstallerUpgrade.DescribeConflict(Product(Target, "1.8.1087", null), "1.8.20261201.2", "1.8.1088", Target));
        // An older product code installed at a version above the package's blocks the install. The
        // message is expected to name 1.8.20261031.1 for 1.8.1038, and the Windows Installer
        // version for 1.9.0.
        Assert.Contains("1.8.20261031.1", InstallerUpgrade.DescribeConflict(Product(Old, "1.8.1038", null), "label", "1.8.1000", Target));
        Assert.Contains("Windows 安装版本 1.9.0", InstallerUpgrade.DescribeConflict(Product(Old, "1.9.0", null), "label", "1.8.1088", Target));
        Assert.Null(InstallerUpgrade.DescribeConflict(Product(Target, "1.8.1088", null), "1.8.20261201.2", "1.8.1088", Target));
        Assert.Null(InstallerUpgrade.DescribeConflict(Product(Old, "1.8.1052", null), "1.8.20261201.2", "1.8.1088", Target));
    }

    /// <summary>
    /// Writes a verbose-log excerpt in which the named product's ResolveSource fails after note
    /// 1706. The excerpt ends with RemoveExistingProducts returning the given value, and the helper
    /// then asks about exit code 1603 with that log.
    /// </summary>
    private static bool MissingSourceInLog(string product, string result)
    {
        string log = Path.GetTempFileName();
        try
        {
            File.WriteAllLines(log, new[]
            {
                "MSI (s) (AC:10) [12:00:00:000]: Doing action: RemoveExistingProducts",
                "******* Product: " + product,
                "MSI (c) (11:22) [12:00:01:000]: Note: 1: 1706 2: -2147483647 3: old.msi",
                "Action ended 12:00:01: ResolveSource. Return value 3.",
                "Action ended 12:00:02: RemoveExistingProducts. Return value " + result + "."
            });
            return InstallerUpgrade.MissingSource(1603, log, Old);
        }
        finally
        {
            File.Delete(log);
        }
    }

    [Fact]
    public void MissingSourceNeedsTheOldProductsFailedRemoval()
    {
        // Exit code 1612 alone is enough when the old code looks like a product code. With 1603
        // only the old product's failed removal (return value 3) in an existing log counts.
        Assert.True(InstallerUpgrade.MissingSource(1612, "absent.log", Old));
        Assert.False(InstallerUpgrade.MissingSource(1612, "absent.log", "not-a-code"));
        Assert.True(MissingSourceInLog(Old, "3"));
        Assert.False(MissingSourceInLog(Old, "1"));
        Assert.False(MissingSourceInLog(Target, "3"));
        Assert.False(InstallerUpgrade.MissingSource(1603, Path.Combine(Root, "absent.log"), Old));
    }

    [Fact]
    public void MsiArgumentsQuotePathsAndAddPropertiesInOrder()
    {
        // Backslashes before a quote are doubled and the quote is escaped. A trailing backslash is
        // doubled so it cannot escape the closing quote.
        Assert.Equal("\"a\\\\\\\"b\"", ProcessInstall.Quote("a\\\"b"));
        Assert.Equal("\"C:\\x\\\\\"", ProcessInstall.Quote("C:\\x\\"));
        string plain = "/i \"m.msi\" /qn /norestart /L*v \"l.log\" ALLUSERS=1 INSTALLDIR=\"C:\\P\" ARPINSTALLLOCATION=\"C:\\P\" MSIRESTARTMANAGERCONTROL=Disable";
        Assert.Equal(plain, ProcessInstall.BuildMsiArguments("m.msi", "C:\\P", "l.log", false, null, false, false));
        // With the last two arguments true, the version shortcut property is added. It is followed
        // by the reinstall pair if the fourth argument is true, or by the independent flag if not.
        // With both false, the old code goes in, quoted, as the previous product.
        Assert.Equal(plain + " PERCEPTIONVERSIONSHORTCUT=1 REINSTALL=ALL REINSTALLMODE=vamus",
            ProcessInstall.BuildMsiArguments("m.msi", "C:\\P", "l.log", true, Old, true, true));
        Assert.Equal(plain + " PERCEPTIONVERSIONSHORTCUT=1 PERCEPTIONINDEPENDENT=1",
            ProcessInstall.BuildMsiArguments("m.msi", "C:\\P", "l.log", false, Old, true, true));
        Assert.Equal(plain + " PERCEPTIONPREVIOUSPRODUCT=\"" + Old + "\"",
            ProcessInstall.BuildMsiArguments("m.msi", "C:\\P", "l.log", false, Old, false, false));
    }

    [Fact]
    public void RunningClientBlocksTheInstall()
    {
        // The check passes when the named mutex is not held. Holding that mutex in this process
        // makes the same check throw.
        ProcessInstall.EnsureClientStopped();
        using (new Mutex(false, "Global\\____mao_sha_zhi_he____"))
        {
            Assert.Throws<IOException>(ProcessInstall.EnsureClientStopped);
        }
    }

    [Fact]
    public void SelectionTakesTheHighestManagedVersionOnly()
    {
        // The highest version wins. If the highest has no directory, selection fails rather than
        // using the older one, and two registrations at the same top version also fail.
        MsiProductRegistration.Product older = Product(Old, "1.8.1038", Path.Combine(Root, "old"));
        MsiProductRegistration.Product newer = Product(Target, "1.8.1088", Path.Combine(Root, "new"));
        Assert.Same(newer, MsiProductRegistration.SelectInstalled(new[] { older, newer }, product => product.Directory));
        Assert.Throws<IOException>(() => MsiProductRegistration.SelectInstalled(new[] { older, newer }, product => product == older ? product.Directory : null));
        MsiProductRegistration.Product twin = Product(Old, "1.8.1088", Path.Combine(Root, "twin"));
        Assert.Throws<IOException>(() => MsiProductRegistration.SelectInstalled(new[] { twin, newer }, product => product.Directory));
    }

    [Fact]
    public void DirectoryComesFromWindowsInstallerOrTheMarker()
    {
        // A different product name fails, and so does an installer directory that disagrees with
        // the marker. With no installer directory the marker is used, with its trailing slash
        // removed.
        MsiProductRegistration.Product wrongName = Product(Target, "1.8.1088", Path.Combine(Root, "a"));
        wrongName.Name = "其他程序";
        Assert.Throws<IOException>(() => MsiProductRegistration.ResolveDirectory(wrongName, Target, null));
        Assert.Throws<IOException>(() => MsiProductRegistration.ResolveDirectory(Product(Target, "1.8.1088", Path.Combine(Root, "a")), Target, Path.Combine(Root, "b")));
        Assert.Equal(Path.Combine(Root, "b"), MsiProductRegistration.ResolveDirectory(Product(Target, "1.8.1088", null), Target, Path.Combine(Root, "b") + "/"));
    }

    [Fact]
    public void OverlapRejectsNestingButNotAPrefixSibling()
    {
        // Nesting fails in either order, yet App2 beside App passes despite the shared prefix.
        // SameDirectory ignores a trailing slash and letter case.
        string app = Path.Combine(Root, "App");
        Assert.Throws<IOException>(() => InstallationLocation.RejectOverlap(app, Path.Combine(app, "sub")));
        Assert.Throws<IOException>(() => InstallationLocation.RejectOverlap(Path.Combine(app, "sub"), app));
        InstallationLocation.RejectOverlap(app + "2", app);
        Assert.True(InstallationLocation.SameDirectory(app + "/", Path.Combine(Root, "app")));
    }
}
