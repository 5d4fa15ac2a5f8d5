// A stand-in for the launcher's update server, for trying and testing the launcher; not the real
// server. It publishes a folder of files as a signed list and serves what it published, from disk,
// on 127.0.0.1. key.xml beside it is the private half of the key in Updater.KeyModulus.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

public static class UpdateServer
{
    // UpdateServer.exe FILES PUBLISHED PORT [EDITION [VERSION [KEPT PATH...]]]
    public static void Main(string[] args)
    {
        List<string> keep = new List<string>();
        for (int i = 5; i < args.Length; i++) keep.Add(args[i]);
        Publish(args[0], args[1], args.Length > 3 ? args[3] : "english", args.Length > 4 ? args[4] : "1", keep);
        Serve(args[1], int.Parse(args[2]));
        Console.WriteLine("Serving " + args[1] + " on http://127.0.0.1:" + args[2]);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Writes EDITION/manifest.json, EDITION/manifest.sig and objects/XX/HASH.gz into the published folder.
    /// </summary>
    public static void Publish(string files, string published, string edition, string version, ICollection<string> keep)
    {
        List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
        foreach (string full in Directory.GetFiles(files, "*", SearchOption.AllDirectories))
        {
            byte[] data = File.ReadAllBytes(full);
            string hash;
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            string rel = full.Substring(files.TrimEnd('/', '\\').Length + 1).Replace('\\', '/');
            Dictionary<string, object> f = new Dictionary<string, object>();
            f["p"] = rel;
            f["h"] = hash;
            f["s"] = data.Length;
            if (keep.Contains(rel)) f["keep"] = true;
            list.Add(f);
            string obj = Path.Combine(Path.Combine(published, "objects"), hash.Substring(0, 2));
            Directory.CreateDirectory(obj);
            using (FileStream o = File.Create(Path.Combine(obj, hash + ".gz")))
            using (GZipStream gz = new GZipStream(o, CompressionMode.Compress)) gz.Write(data, 0, data.Length);
        }
        Dictionary<string, object> man = new Dictionary<string, object>();
        man["version"] = version;
        man["edition"] = edition;
        man["files"] = list;
        byte[] json = System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(man));
        string dir = Path.Combine(published, edition);
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "manifest.json"), json);
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        using (StreamReader key = new StreamReader(typeof(UpdateServer).Assembly.GetManifestResourceStream("key.xml")))
        {
            rsa.FromXmlString(key.ReadToEnd());
            File.WriteAllBytes(Path.Combine(dir, "manifest.sig"), rsa.SignData(json, "SHA256"));
        }
    }

    /// <summary>
    /// Serves the published folder on 127.0.0.1 from a background thread, reading each file when it is asked for.
    /// </summary>
    public static void Serve(string published, int port)
    {
        HttpListener http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        new Thread(delegate ()
        {
            while (http.IsListening)
            {
                HttpListenerContext c;
                try { c = http.GetContext(); } catch { return; }
                string path = Path.Combine(published, Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/'));
                if (File.Exists(path))
                {
                    byte[] b = File.ReadAllBytes(path);
                    c.Response.ContentLength64 = b.Length;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                }
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }
}
