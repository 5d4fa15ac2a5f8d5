/*
 * Tests drive the updater end to end against a local HTTP update server. Each test publishes a set
 * of files as a signed site in its own folder under one shared served root. It then builds a game
 * folder whose launcher/update.txt points at that site, runs an Updater and checks its final Text,
 * its Stage and the files on disk. The server is started once, through the static fields, and
 * every test reuses it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

public class UpdaterTests
{
    // One stand-in server serves every site the tests publish, each in a folder of its own.
    private static readonly string Served = NewDir();
    /// <summary>
    /// Static initializers run in textual order, so Served already holds its folder when Start
    /// passes it to Serve; swapping these two fields would hand Serve a null folder.
    /// </summary>
    private static readonly string Address = Start();

    private static string Start()
    {
        // Binding port 0 lets the system pick a free loopback port; the listener only holds it
        // long enough to read the number, then stops so Serve can bind that port itself.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        UpdateServer.Serve(Served, port);
        return "http://127.0.0.1:" + port;
    }

    private static string NewDir()
    {
        // Format "N" gives 32 hex digits without hyphens, so every folder name is unique and safe
        // as a path or URL segment.
        string d = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    private static void Write(string dir, string path, string text)
    {
        // Nested paths such as data/b.txt need their parent folders made first, since
        // File.WriteAllText does not create them.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path)));
        File.WriteAllText(Path.Combine(dir, path), text);
    }

    /// <summary>Publishes the files (path, content, path, content...) and returns the site's folder and address.</summary>
    private static string Publish(out string site, string edition, string[] keep, params string[] files)
    {
        string src = NewDir();
        // The params array alternates path and content, so an odd count reads past its end and
        // throws IndexOutOfRangeException.
        for (int i = 0; i < files.Length; i += 2) Write(src, files[i], files[i + 1]);
        // Every site published this way has version "7", which is why the expected texts end in
        // "(7)".
        return Publish(src, out site, edition, "7", keep);
    }

    private static string Publish(string src, out string site, string edition, string version, string[] keep)
    {
        // Each site gets a random folder under Served and a matching URL segment, so tests never
        // see each other's lists.
        string name = Guid.NewGuid().ToString("N");
        site = Path.Combine(Served, name);
        UpdateServer.Publish(src, site, edition, version, keep);
        return Address + "/" + name;
    }

    /// <summary>A game folder whose launcher/update.txt names the address.</summary>
    private static string Game(string address)
    {
        string game = NewDir();
        Write(game, "launcher/update.txt", address + "\n");
        return game;
    }

    private static Updater Run(string game)
    {
        Updater u = new Updater(game, "Launcher.exe");
        u.Run();
        return u;
    }

    [Fact]
    public void UpdatesAFreshFolderThenTrustsTheStateThenReplacesAStaleFile()
    {
        string site;
        // The é file name checks that non-ASCII paths and contents survive publishing, fetching
        // and writing.
        string game = Game(Publish(out site, "english", new string[0], "a.txt", "alpha", "data/b.txt", "beta", "data/café.txt", "café"));
        Updater u = Run(game);
        Assert.Equal("Updated: 3 files (7).", u.Text);
        Assert.Equal("beta", File.ReadAllText(Path.Combine(game, "data/b.txt")));
        Assert.Equal("café", File.ReadAllText(Path.Combine(game, "data/café.txt")));

        // The state file's fingerprint stands in for the hash: a file no one may open is not read.
        string a = Path.Combine(game, "a.txt");
        // With a.txt opened under FileShare.None, any read of it would fail, so an "up to date"
        // answer shows the updater decided from its state file without hashing.
        using (new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Equal("The game is up to date (7).", Run(game).Text);

        // Rewriting a.txt changes its fingerprint, so only that file is fetched again, giving "1
        // file".
        File.WriteAllText(a, "stale");
        Assert.Equal("Updated: 1 file (7).", Run(game).Text);
        Assert.Equal("alpha", File.ReadAllText(a));
    }

    [Fact]
    public void KeepsAKeptFileThatExistsAndFetchesAMissingOne()
    {
        string site;
        string game = Game(Publish(out site, "english", new[] { "game.ini" }, "game.ini", "listed"));
        // A kept file that already exists is left alone even though its content differs from the
        // listed one.
        Write(game, "game.ini", "mine, changed");
        Assert.Equal("The game is up to date (7).", Run(game).Text);
        Assert.Equal("mine, changed", File.ReadAllText(Path.Combine(game, "game.ini")));
        // Once the kept file is gone, the next run fetches the listed copy.
        File.Delete(Path.Combine(game, "game.ini"));
        Run(game);
        Assert.Equal("listed", File.ReadAllText(Path.Combine(game, "game.ini")));
    }

    [Fact]
    public void NeverWritesProtectedPathsAndListsTheOthersInAnyCaseAndSeparator()
    {
        string site;
        string game = Game(Publish(out site, "english", new string[0],
            "launcher/settings.txt", "server's", "userset/keys.cfg", "server's", "Data/Map.txt", "map"));
        // launcher/settings.txt and userset/ are protected, so only Data/Map.txt counts as
        // written.
        Write(game, "launcher/settings.txt", "mine");
        Updater u = Run(game);
        Assert.Equal("Updated: 1 file (7).", u.Text);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(game, "launcher/settings.txt")));
        Assert.False(Directory.Exists(Path.Combine(game, "userset")));
        // Listed matches regardless of letter case and of \ versus /.
        Assert.True(u.Listed(@"data\MAP.txt"));
        Assert.False(u.Listed("launcher/settings.txt"));
    }

    [Fact]
    public void EditionFilePicksTheFolderAndAListForAnotherEditionIsRefused()
    {
        string site;
        string game = Game(Publish(out site, "german", new string[0], "de.txt", "hallo"));
        // "German\n" still selects the german folder, so case and the trailing newline are
        // ignored.
        Write(game, "launcher/edition.txt", "German\n");
        Assert.Equal("Updated: 1 file (7).", Run(game).Text);

        game = Game(Publish(out site, "english", new string[0], "en.txt", "hello"));
        Write(game, "launcher/edition.txt", "german");
        // The list still names the english edition while being served from the german folder, so
        // the updater must refuse it.
        Directory.Move(Path.Combine(site, "english"), Path.Combine(site, "german"));
        Updater u = Run(game);
        Assert.Equal(Updater.Stage.Failed, u.Now);
        Assert.Equal("The update list is for another edition.", u.Text);
    }

    [Fact]
    public void RefusesAListSignedWithAnotherKeyAndChangesNothing()
    {
        string site;
        string game = Game(Publish(out site, "english", new string[0], "a.txt", "alpha"));
        // A fresh 2048-bit key makes a valid signature that does not match the launcher's key.
        using (RSACryptoServiceProvider other = new RSACryptoServiceProvider(2048))
            File.WriteAllBytes(Path.Combine(site, "english/manifest.sig"),
                other.SignData(File.ReadAllBytes(Path.Combine(site, "english/manifest.json")), "SHA256"));
        Assert.Equal("The update list was not signed for this launcher. Nothing was changed.", Run(game).Text);
        Assert.False(File.Exists(Path.Combine(game, "a.txt")));
    }

    [Fact]
    public void SaysWhenTheServerDoesNotAnswerOrAnObjectArrivesDamaged()
    {
        // No site is published under this address, which yields the no-answer text.
        Assert.Equal("The update server did not answer; playing with the files as they are.",
            Run(Game(Address + "/nothing-here")).Text);

        string site;
        string game = Game(Publish(out site, "english", new string[0], "a.txt", "alpha"));
        // Corrupting every gzip object makes decompression fail; the message names the file and
        // nothing is written.
        foreach (string obj in Directory.GetFiles(Path.Combine(site, "objects"), "*.gz", SearchOption.AllDirectories))
            File.WriteAllText(obj, "not gzip");
        Updater u = Run(game);
        Assert.Equal(Updater.Stage.Failed, u.Now);
        Assert.StartsWith("Could not fetch a.txt: ", u.Text);
        Assert.False(File.Exists(Path.Combine(game, "a.txt")));
    }

    [Fact]
    public void TranslatesFromLangTxtAndKeepsTheEnglishForAMissingKey()
    {
        // A key missing from lang.txt is returned unchanged.
        Assert.Equal("Suche = Updates...", Lang.T("Checking for updates..."));
        Assert.Equal("The update list is empty.", Lang.T("The update list is empty."));
    }

    [Fact]
    public void WindowShowsTheTextTheUpdaterEndsWith()
    {
        // An empty folder has no launcher/update.txt, so the updater ends with the no-address
        // text.
        using (LauncherWindow w = new LauncherWindow(NewDir(), "Launcher.exe", new string[0]))
        {
            w.Show();
            string ends = "No update address is set yet; playing with the files as they are.";
            // Polls up to 200 times at 50 ms, about 10 s, pumping messages so the window can show
            // the updater's text.
            for (int i = 0; i < 200 && w.Status.Text != ends; i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.Equal(ends, w.Status.Text);
        }
    }

    [Fact]
    public void LauncherReplacesItselfWithTheListedOneAndStartsIt()
    {
        string files = NewDir();
        // Builds a small executable that writes an empty "mark" file in its own folder; it is
        // published as Launcher.exe in version "8".
        System.CodeDom.Compiler.CompilerResults made = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
            new System.CodeDom.Compiler.CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(files, "Launcher.exe") },
            "class Mark { static void Main() { System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"mark\", \"\"); } }");
        Assert.Empty(made.Errors);
        string site;
        string game = Game(Publish(files, out site, "english", "8", new string[0]));
        // The test's own built launcher is placed in the game folder and should replace itself
        // with the listed one.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.exe"), Path.Combine(game, "Launcher.exe"));

        using (Process p = Process.Start(Path.Combine(game, "Launcher.exe")))
            Assert.True(p.WaitForExit(60000));
        // The replacement runs as a separate process, so the mark is awaited for up to about 10 s.
        for (int i = 0; i < 100 && !File.Exists(Path.Combine(game, "mark")); i++) Thread.Sleep(100);
        Assert.True(File.Exists(Path.Combine(game, "mark")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(files, "Launcher.exe")), File.ReadAllBytes(Path.Combine(game, "Launcher.exe")));
    }
}
