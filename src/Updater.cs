/*
 * Checks a game install against a signed file list and fetches whatever differs. The constructor
 * picks the edition and the base addresses. Run, meant for a worker thread, tries each base until
 * its manifest.json verifies against the built-in RSA key, then parses the entries. It compares
 * them to disk with the help of a cached size, time and hash state file, hashing only files the
 * cache cannot vouch for. Each missing file is downloaded as a gzip object into a temporary file,
 * checked for size and SHA-256, and moved into place. A window reads Now, Text, Version and the
 * progress counters, and can set Stop to cancel the run.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Web.Script.Serialization;

/// <summary>
/// One entry of the signed list: a relative path with forward slashes, a lowercase hex SHA-256, and
/// the unpacked size in bytes; Keep comes from the mere presence of a "keep" field.
/// </summary>
internal class UpdateFile
{
    public string Path;
    public string Hash;
    public long Size;
    public long Packed;
    public bool Keep;
}

internal class Updater
{
    // The public half of the key that signs update lists. Leave this empty and the
    // launcher will refuse every update list.
    private const string KeyModulus = "88205be03ad50d97a4c220c3f71de677d4c05f4994403ba6cfa4069703494519bef0824f4be34833408695ddb7c5d1bfde184096d25df553354c7d85f1700d986843616b86a9d732df7eb7805955fcfbe660b50761bb5219e2a341e42efb374b14db441dca4991ab39b7496489b9184e1dab6a2cce744467e1bc271937e3e555692426f6de19870617ed615855bd40917181042824751054116fd72e8ff922d487ad32c0daa280ecdce7f23a6e678f28ea08ed79663b69e80ded7c4db38ada590cee9f64e675bd1e6807d31a31366d1d92ece6a15544eaab25a9afc0dfdf52c538cdbd88f4d4ce2e31adfd6d400d75d8f48f5ec66d4f4a26609cf078ef0e5e2d";
    private const string ClassicKeyModulus = "";
    public const string UserAgent = "2003ClassicLauncher/1.0";

    /// <summary>
    /// Checking and Fetching are in-progress stages; RunInner ends in UpToDate, NoAnswer or
    /// Restart, and Fail ends in Failed.
    /// </summary>
    public enum Stage { Checking, Fetching, UpToDate, NoAnswer, Failed, Restart }
    public volatile Stage Now = Stage.Checking;
    public volatile string Text = Lang.T("Checking for updates...");
    public volatile string Version = "";
    /// <summary>
    /// Progress counters written by the worker: FileDone and FileSize cover the current file,
    /// TotalDone and TotalSize the current pass (hashing, then downloading), and each pass resets
    /// them.
    /// </summary>
    public long FileDone, FileSize;
    public long TotalDone, TotalSize;
    public volatile bool Stop;
    public string NewLauncher;
    /// <summary>
    /// Matches the form RunInner stores, forward slashes and lowercase, so "Data\\X.bin" and
    /// "data/x.bin" are the same entry; it stays empty until a list has been verified and parsed.
    /// </summary>
    public bool Listed(string path) { lock (listed) return listed.ContainsKey(path.Replace('\\', '/').ToLowerInvariant()); }

    private readonly string root;
    private readonly List<string> bases = new List<string>();
    private readonly string stateFile;
    private readonly string tmpDir;
    private readonly string selfName;
    private readonly string edition;
    private readonly Dictionary<string, bool> listed = new Dictionary<string, bool>();

    public Updater(string root, string selfName)
    {
        this.root = root;
        this.selfName = selfName;
        string launcher = Path.Combine(root, "launcher");
        stateFile = Path.Combine(launcher, "update_state.txt");
        tmpDir = Path.Combine(launcher, "update_tmp");
        // Which edition this copy of the launcher updates; edition.txt names an edition,
        // never an address.
        string ed = "english";
        try
        {
            string e = File.ReadAllText(Path.Combine(launcher, "edition.txt")).Trim().ToLowerInvariant();
            // The edition becomes a URL path segment, so only 1 to 20 lowercase letters or digits
            // are accepted; anything else, or a missing file, leaves "english".
            if (IsWord(e)) ed = e;
        }
        catch { }
        edition = ed;
        try
        {
            foreach (string line in File.ReadAllLines(Path.Combine(launcher, "update.txt")))
            {
                string b = line.Trim().TrimEnd('/');
                // Accepts https bases, or plain http only to the local machine. Trailing slashes
                // are trimmed so that "/" + edition joins cleanly. A missing update.txt leaves the
                // list empty, which RunInner reports as NoAnswer.
                if (b.StartsWith("https://") || b.StartsWith("http://127.0.0.1") || b.StartsWith("http://localhost")) bases.Add(b);
            }
        }
        catch { }
    }

    /// <summary>
    /// Replaces every configured base with this single one, without the scheme check the
    /// constructor applies.
    /// </summary>
    public void SetBase(string only) { bases.Clear(); bases.Add(only.TrimEnd('/')); }

    private static bool IsWord(string s)
    {
        if (s.Length == 0 || s.Length > 20) return false;
        foreach (char c in s) if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))) return false;
        return true;
    }

    // ---------------------------------------------------------------- crypto and HTTP ---

    private static byte[] Hex(string s)
    {
        byte[] b = new byte[s.Length / 2];
        // Two characters make one byte, so "0a1f" gives {0x0a, 0x1f}; an odd trailing character is
        // dropped.
        for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
        return b;
    }

    private static string HexOf(byte[] b)
    {
        StringBuilder s = new StringBuilder(b.Length * 2);
        // Lowercase output matches the lowercased list hashes, which RunInner compares with plain
        // string equality.
        foreach (byte x in b) s.Append(x.ToString("x2"));
        return s.ToString();
    }

    private static HttpWebResponse Get(string url, int timeoutMs)
    {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
        r.UserAgent = UserAgent;
        r.Timeout = timeoutMs;                 // waiting for the answer
        r.ReadWriteTimeout = 60000;            // and for each piece, so a stalled link ends
        r.AutomaticDecompression = DecompressionMethods.None; // the bytes verified are the bytes written
        return (HttpWebResponse)r.GetResponse();
    }

    /// <summary>
    /// Reads the whole body into memory and throws once it passes the limit; the check runs after
    /// each write, so memory can exceed the limit by at most one 64 KB read.
    /// </summary>
    private static byte[] Fetch(string url, int limit)
    {
        using (HttpWebResponse r = Get(url, 15000))
        using (Stream s = r.GetResponseStream())
        using (MemoryStream ms = new MemoryStream())
        {
            byte[] b = new byte[65536];
            int n;
            while ((n = s.Read(b, 0, b.Length)) > 0)
            {
                ms.Write(b, 0, n);
                if (ms.Length > limit) throw new IOException("the answer is larger than expected");
            }
            return ms.ToArray();
        }
    }

    // The list is checked with the public key above and nothing else. An empty key here
    // and a key that does not match it are the same answer: no.
    private static bool Signed(byte[] data, byte[] sig)
    {
        if (KeyModulus.Length == 0) return false;
        try
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                RSAParameters p = new RSAParameters();
                p.Modulus = Hex(KeyModulus);
                // Exponent 65537; together with the modulus above it forms the whole public key.
                p.Exponent = new byte[] { 0x01, 0x00, 0x01 };
                rsa.ImportParameters(p);
                using (SHA256 sha = SHA256.Create())
                    return rsa.VerifyHash(sha.ComputeHash(data), CryptoConfig.MapNameToOID("SHA256"), sig);
            }
        }
        catch { return false; }
    }

    private static string SafePath(string p)
    {
        // Returns the path with forward slashes, or null to reject it. For example, "Data\\x.bin"
        // gives "Data/x.bin", while "../a", "/a", "C:/a" and "a//b" all give null.
        if (p == null || p.Length == 0 || p.Length > 240) return null;
        p = p.Replace('\\', '/');
        if (p.StartsWith("/") || p.Contains(":") || p.Contains("//")) return null;
        // Names Windows refuses and drivers mishandle are refused here too.
        foreach (string part in p.Split('/'))
        {
            if (part == "" || part == "." || part == "..") return null;
            if (part.EndsWith(".") || part.EndsWith(" ")) return null;
            foreach (char c in part) if (c < 32 || "<>\"|?*".IndexOf(c) >= 0) return null;
        }
        // The files that belong to a person are never the updater's business, even when a
        // list asks for them.
        string low = p.ToLowerInvariant();
        if (low == "data/info/player.inf" || low == "data/info/remember.inf"
            || low == "launcher/settings.txt" || low == "launcher/update_state.txt"
            || low.StartsWith("userset/") || low.StartsWith("launcher/update_tmp/")) return null;
        return p;
    }

    // ------------------------------------------------------------------- the work ------

    // Content hashing is the slow part of a fresh install (every file read), so progress
    // is counted from the first byte.
    private string Sha256File(string path, bool count)
    {
        // When count is set, every block read is added to both progress counters. Stop is checked
        // after each 1 MB block, so cancelling lands within one block.
        using (SHA256 sha = SHA256.Create())
        using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576))
        {
            byte[] b = new byte[1048576];
            int n;
            while ((n = f.Read(b, 0, b.Length)) > 0)
            {
                sha.TransformBlock(b, 0, n, null, 0);
                if (count) { FileDone += n; TotalDone += n; }
                if (Stop) throw new OperationCanceledException();
            }
            // A zero-length final block closes the hash without adding any bytes.
            sha.TransformFinalBlock(b, 0, 0);
            return HexOf(sha.Hash);
        }
    }

    /// <summary>
    /// Each line is path|size|ticks|hash; lines with any other field count are skipped. Keys ignore
    /// case, and a missing or unreadable file yields an empty cache.
    /// </summary>
    private Dictionary<string, string[]> LoadState()
    {
        Dictionary<string, string[]> d = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (string line in File.ReadAllLines(stateFile))
            {
                string[] f = line.Split('|');
                if (f.Length == 4) d[f[0]] = f;
            }
        }
        catch { }
        return d;
    }

    /// <summary>
    /// Rewrites the whole file. A failed write is ignored, which only means the next run hashes
    /// those files again.
    /// </summary>
    private void SaveState(Dictionary<string, string[]> d)
    {
        try
        {
            List<string> l = new List<string>();
            foreach (string[] f in d.Values) l.Add(String.Join("|", f));
            File.WriteAllLines(stateFile, l.ToArray());
        }
        catch { }
    }

    private static string[] Stamp(string rel, FileInfo fi, string hash)
    {
        // Field order matches LoadState. Size and ticks are stored as decimal text and compared
        // later as text.
        return new string[] { rel, fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), hash };
    }

    // The work itself never runs on the window's thread: the window stays alive and its
    // bar keeps moving.
    public void Run()
    {
        // Old Windows may not have TLS 1.2 switched on by default.
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
        // A cancel ends quietly, leaving Now at whatever stage it had reached; any other exception
        // becomes Failed with its message.
        try { RunInner(); }
        catch (OperationCanceledException) { }
        catch (Exception e) { Fail(Lang.T("The update failed: ") + e.Message); }
    }

    /// <summary>
    /// Text is written before Now, so a window reacting to Failed already has the reason.
    /// </summary>
    private void Fail(string why) { Text = why; Now = Stage.Failed; }

    private void RunInner()
    {
        Now = Stage.Checking;
        Text = Lang.T("Checking for updates...");
        if (bases.Count == 0)
        {
            Text = Lang.T("No update address is set yet; playing with the files as they are.");
            Now = Stage.NoAnswer;
            return;
        }

        // The first address that answers AND signed its list is the list used. A list
        // with nothing signed is never used.
        byte[] raw = null;
        string repo = null;
        bool answered = false;
        bool rejected = false;
        foreach (string u in bases)
        {
            try
            {
                // The list is capped at 8 MB and the signature at 4096 bytes. answered is set only
                // after both fetches succeed.
                byte[] m = Fetch(u + "/" + edition + "/manifest.json", 8 * 1024 * 1024);
                byte[] sig = Fetch(u + "/" + edition + "/manifest.sig", 4096);
                answered = true;
                // The first base whose list verifies wins. A base that answers with an unverified
                // list is passed over for the next one.
                if (Signed(m, sig)) { raw = m; repo = u; break; }
                rejected = true;
            }
            catch { }
        }
        if (raw == null)
        {
            // A rejected list takes priority in the message: if one base times out and another
            // sends a badly signed list, the user is told it was not signed.
            Text = rejected ? Lang.T("The update list was not signed for this launcher. Nothing was changed.")
                 : answered ? Lang.T("The update list could not be read.")
                 : Lang.T("The update server did not answer; playing with the files as they are.");
            Now = Stage.NoAnswer;
            return;
        }

        // The list must name this launcher's edition.
        JavaScriptSerializer js = new JavaScriptSerializer();
        // Lifts the serializer's default length limit so that any list under the 8 MB fetch cap
        // can be parsed.
        js.MaxJsonLength = 64 * 1024 * 1024;
        Dictionary<string, object> man = js.Deserialize<Dictionary<string, object>>(
            Encoding.UTF8.GetString(raw));
        object v;
        // The version is optional and only shown in messages.
        if (man.TryGetValue("version", out v) && v != null) Version = v.ToString();
        if (!man.TryGetValue("edition", out v) || v == null || v.ToString() != edition)
        {
            Fail(Lang.T("The update list is for another edition.")); return;
        }
        List<UpdateFile> want = new List<UpdateFile>();
        object filesObj;
        // JSON arrays arrive as object arrays and JSON objects as dictionaries. If "files" is a
        // string, it is still enumerable, but its characters fail the cast below and the list ends
        // up empty.
        if (!man.TryGetValue("files", out filesObj) || !(filesObj is System.Collections.IEnumerable))
        { Fail(Lang.T("The update list is empty.")); return; }
        foreach (object item in (System.Collections.IEnumerable)filesObj)
        {
            Dictionary<string, object> f = item as Dictionary<string, object>;
            if (f == null) continue;
            UpdateFile u = new UpdateFile();
            // Fields are p (path), h (hash), s (size) and keep. A non-numeric s makes Convert
            // throw, which Run turns into Failed. An entry with a bad path, a wrong-length hash or
            // no size is silently dropped.
            u.Path = SafePath(f.ContainsKey("p") ? Convert.ToString(f["p"]) : null);
            u.Hash = f.ContainsKey("h") ? Convert.ToString(f["h"]).ToLowerInvariant() : "";
            u.Size = f.ContainsKey("s") ? Convert.ToInt64(f["s"]) : -1;
            u.Packed = f.ContainsKey("z") ? Convert.ToInt64(f["z"]) : 0;
            u.Keep = f.ContainsKey("keep");
            if (u.Path == null || u.Hash.Length != 64 || u.Size < 0) continue;
            bool hex = true;
            // After lowercasing, the hash must be exactly 64 characters of 0-9 and a-f.
            foreach (char c in u.Hash) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) hex = false;
            if (hex) want.Add(u);
        }

        // A file marked to be kept is only fetched when it is missing.
        lock (listed) { listed.Clear(); foreach (UpdateFile u in want) listed[u.Path.ToLowerInvariant()] = true; }
        // Each entry is sorted three ways. It is missing if absent, the wrong size, or cached with
        // another hash. It is skipped if kept, or cached with the same hash. It is suspect if no
        // cache entry matches the file as it now is.
        Dictionary<string, string[]> state = LoadState();
        List<UpdateFile> missing = new List<UpdateFile>();
        long toHash = 0;
        List<UpdateFile> suspect = new List<UpdateFile>();
        foreach (UpdateFile u in want)
        {
            string full = Path.Combine(root, u.Path.Replace('/', '\\'));
            FileInfo fi = new FileInfo(full);
            if (!fi.Exists) { missing.Add(u); continue; }
            // A kept file only has to exist; its size and content are never checked.
            if (u.Keep) continue;
            if (fi.Length != u.Size) { missing.Add(u); continue; }
            string[] st;
            // A cache entry counts only if both the size and the UTC write ticks still match the
            // file on disk; any touch to the file sends it to hashing.
            if (state.TryGetValue(u.Path, out st) && st[1] == fi.Length.ToString()
                && st[2] == fi.LastWriteTimeUtc.Ticks.ToString())
            {
                if (st[3] == u.Hash) continue;
                missing.Add(u);
                continue;
            }
            suspect.Add(u);
            // The size here equals the on-disk size, since a mismatch was already sent to missing,
            // so toHash is the exact number of bytes to read.
            toHash += u.Size;
        }

        // First run on a fresh download: hashing all of it once is what makes every later
        // start an instant one. One shared bar for the whole pass, so the window moves.
        if (suspect.Count > 0)
        {
            Text = "Checking the game's files (first time only)...";
            TotalSize = toHash;
            TotalDone = 0;
            foreach (UpdateFile u in suspect)
            {
                string full = Path.Combine(root, u.Path.Replace('/', '\\'));
                FileInfo fi = new FileInfo(full);
                FileSize = u.Size;
                FileDone = 0;
                string h = Sha256File(full, true);
                // The stamp records the hash actually found even when it is wrong, so an unchanged
                // bad file goes straight to missing next run without rehashing.
                state[u.Path] = Stamp(u.Path, fi, h);
                if (h != u.Hash) missing.Add(u);
            }
            SaveState(state);
        }

        if (missing.Count == 0)
        {
            // Setting all four counters to 1 makes both ratios read as complete.
            FileSize = FileDone = TotalSize = TotalDone = 1;
            Text = Lang.T("The game is up to date") + (Version.Length > 0 ? " (" + Version + ")." : ".");
            Now = Stage.UpToDate;
            return;
        }

        Now = Stage.Fetching;
        long bytes = 0;
        foreach (UpdateFile u in missing) bytes += u.Size;
        // Math.Max keeps the total above zero; a run fetching only three empty files gets a total
        // of 1.
        TotalSize = Math.Max(1, bytes);
        TotalDone = 0;
        Directory.CreateDirectory(tmpDir);
        int k = 0;
        foreach (UpdateFile u in missing)
        {
            if (Stop) throw new OperationCanceledException();
            k++;
            Text = Lang.T("Updating ") + k + Lang.T(" of ") + missing.Count + ": " + u.Path;
            FileSize = Math.Max(1, u.Size);
            FileDone = 0;
            // The temporary name comes from the hash, and each file is moved out before the next
            // entry can reuse the name.
            string tmp = Path.Combine(tmpDir, u.Hash + ".part");
            // Each file gets up to three attempts, each starting over from its first byte.
            long keep = TotalDone;
            bool ok = false;
            Exception last = null;
            for (int attempt = 0; attempt < 3 && !ok; attempt++)
            {
                TotalDone = keep;
                FileDone = 0;
                // Objects are sharded by the first two hash characters, so hash "ab12…" is fetched
                // from objects/ab/ab12….gz. A cancel is rethrown so no further attempts run.
                try { Download(repo + "/objects/" + u.Hash.Substring(0, 2) + "/" + u.Hash + ".gz", tmp, u); ok = true; }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { last = e; }
            }
            // The run stops at the first file that fails all three attempts. Files already placed
            // stay, but any not yet checkpointed get hashed again next run.
            if (!ok) { Fail(Lang.T("Could not fetch ") + u.Path + ": " + (last != null ? last.Message : "")); return; }
            string dest = Path.Combine(root, u.Path.Replace('/', '\\'));
            if (String.Equals(u.Path, selfName, StringComparison.OrdinalIgnoreCase))
            {
                // The launcher's own file is not overwritten. It is left beside the original as
                // .new, and its path is published through NewLauncher without a state entry being
                // written.
                string stage = dest + ".new";
                if (File.Exists(stage)) File.Delete(stage);
                File.Move(tmp, stage);
                NewLauncher = stage;
            }
            else
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Clearing the attributes lets Delete remove a read-only file.
                    if (File.Exists(dest)) { File.SetAttributes(dest, FileAttributes.Normal); File.Delete(dest); }
                    File.Move(tmp, dest);
                }
                catch (Exception e) { Fail(Lang.T("Could not replace ") + u.Path + Lang.T(" (is the game still open?): ") + e.Message); return; }
                // Stamped from the file now on disk, using the list hash that Download has just
                // verified.
                state[u.Path] = Stamp(u.Path, new FileInfo(dest), u.Hash);
                // Checkpoint the state every so many files, so a run stopped mid-way
                // keeps the work already done, without writing the file every time.
                if (k % 25 == 0) SaveState(state);
            }
        }
        // Saves once more at the end so files placed after the last 25-file checkpoint are
        // recorded, then removes the temporary folder.
        SaveState(state);
        try { Directory.Delete(tmpDir, true); } catch { }
        FileDone = FileSize;
        TotalDone = TotalSize;
        // A staged launcher takes precedence over the normal finished message.
        if (NewLauncher != null)
        {
            Text = Lang.T("The launcher was updated and starts again...");
            Now = Stage.Restart;
            return;
        }
        // With 1 file the message reads "1 file"; with 3 it reads "3 files".
        Text = Lang.T("Updated: ") + missing.Count + Lang.T(" file") + (missing.Count == 1 ? "" : Lang.T("s"))
            + (Version.Length > 0 ? " (" + Version + ")." : ".");
        Now = Stage.UpToDate;
    }

    // Bytes move in pieces with a deadline per piece (ReadWriteTimeout on the stream),
    // and a file may never grow past the size the signed list gave it.
    private void Download(string url, string tmp, UpdateFile u)
    {
        // Size and hash are measured on the decompressed bytes, matching what the list describes
        // and what gets written.
        using (SHA256 sha = SHA256.Create())
        {
            long received = 0;
            using (HttpWebResponse r = Get(url, 20000))
            using (Stream s = r.GetResponseStream())
            using (GZipStream gz = new GZipStream(s, CompressionMode.Decompress))
            using (FileStream f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1048576))
            {
                byte[] b = new byte[65536];
                int n;
                while ((n = gz.Read(b, 0, b.Length)) > 0)
                {
                    received += n;
                    // The limit is enforced mid-stream. With a listed size of 1000, a stream that
                    // yields 1200 bytes throws at the read that crosses 1000, leaving the .part
                    // file for the next attempt to overwrite.
                    if (received > u.Size) throw new IOException("more data than the list says");
                    f.Write(b, 0, n);
                    sha.TransformBlock(b, 0, n, null, 0);
                    FileDone += n;
                    TotalDone += n;
                    if (Stop) throw new OperationCanceledException();
                }
            }
            // Only what was actually read is hashed, and a short file fails the size check.
            sha.TransformFinalBlock(new byte[0], 0, 0);
            // A damaged file is deleted before throwing, so the retry loop starts over from an
            // empty temporary file.
            if (received != u.Size || HexOf(sha.Hash) != u.Hash)
            {
                try { File.Delete(tmp); } catch { }
                throw new IOException("the file arrived damaged");
            }
        }
    }
}
