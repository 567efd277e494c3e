using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>Answers each path with the bytes set for it (any method), counting the requests; 404 otherwise.</summary>
public sealed class FileServer : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();
    public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    public readonly Dictionary<string, int> Requests = new Dictionary<string, int>();
    public readonly string BaseURL;

    public FileServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseURL = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        _listener.Prefixes.Add(BaseURL);
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch (Exception) { return; }
                var path = ctx.Request.Url.AbsolutePath.TrimStart('/');
                byte[] body;
                lock (Files)
                {
                    Requests[path] = Requests.GetValueOrDefault(path) + 1;
                    Files.TryGetValue(path, out body);
                }
                ctx.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() { _listener.Close(); }

    /// <summary>A bundle as the engine stand-in reads it: a zip archive with one entry per asset.</summary>
    public static byte[] Zip(params (string name, byte[] data)[] entries)
    {
        var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach (var (name, data) in entries)
            {
                using (var entry = zip.CreateEntry(name).Open()) entry.Write(data, 0, data.Length);
            }
        }
        return stream.ToArray();
    }
}

/// <summary>
/// The program as it starts: a fresh engine, empty PlayerPrefs, the game-server stand-in on the
/// settings' address with a version file the test may rewrite. Errors logged are kept in Errors.
/// </summary>
public class AppHarness : IDisposable
{
    public static readonly string Base = AppContext.BaseDirectory;
    public static readonly string MasterDB = Path.Combine(Application.streamingAssetsPath, AppWeldaNexBridge.MASTER_DB_FILE);
    private static readonly string MasterBackup = MasterDB + ".bak";

    public readonly string VersionFile = Path.GetTempFileName();
    public GameServer Server;
    private readonly StringWriter _errors = new StringWriter();
    private readonly TextWriter _stderr = Console.Error;

    public AppHarness()
    {
        ResetProgram();
        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();
        ResetStandIns();
        File.Copy(MasterDB, MasterBackup, true);
        WriteVersion("1.0.0", "1.0.0");
        Server = new GameServer(Path.Combine(Base, "Resources", "AppEnvironmentSettings.json"), VersionFile);
        Server.Start();
        Console.SetError(_errors);
    }

    public virtual void Dispose()
    {
        Console.SetError(_stderr);
        if (Server != null) Server.Stop();
        ResetProgram();
        File.Copy(MasterBackup, MasterDB, true);
        File.Delete(MasterBackup);
        File.Delete(VersionFile);
        if (Directory.Exists(TestResources)) Directory.Delete(TestResources, true);
        ResetStandIns();
        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();
    }

    public string Errors { get { return _errors.ToString(); } }

    private static string TestResources { get { return Path.Combine(Base, "Resources", "Test"); } }

    private static void ResetStandIns()
    {
        com.adjust.sdk.Adjust.StartedConfig = null;
        com.adjust.sdk.Adjust.TrackedEvents.Clear();
        OneSignal.Tags.Clear();
        UnityEngine.Purchasing.StandInStore.DeliverPurchases = false;
        UnityEngine.Purchasing.StandInStore.PendingAtNextInitialize.Clear();
        UnityEngine.Purchasing.StandInStore.Confirmed.Clear();
    }

    /// <summary>A silent WAV of that length as Resources/Test/name.wav, and its row RES_ID_NAME in the master database.</summary>
    public static void AddSound(string name, float seconds)
    {
        int size = (int)(seconds * 8000);
        var wav = new MemoryStream();
        var w = new BinaryWriter(wav);
        w.Write("RIFF".ToCharArray()); w.Write(36 + size); w.Write("WAVEfmt ".ToCharArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
        w.Write("data".ToCharArray()); w.Write(size); w.Write(Enumerable.Repeat((byte)128, size).ToArray());
        Directory.CreateDirectory(TestResources);
        File.WriteAllBytes(Path.Combine(TestResources, name + ".wav"), wav.ToArray());
        AddResource(new WeldaNex.Resource.ParsedResourceMST(name, string.Empty, "Test/", WeldaNex.Resource.ParsedResourceMST.PACK_TYPE.NORMAL, WeldaNex.Resource.ParsedResourceMST.LOAD_MODE.NORMAL, -1));
    }

    public static void AddResource(WeldaNex.Resource.ParsedResourceMST row)
    {
        WeldaNex.Database.Manager.DirectInsertQuery(MasterDB, new List<WeldaNex.Resource.ParsedResourceMST> { row },
            WeldaNex.Resource.ParsedResourceMST.TABLE_NAME, WeldaNex.Resource.ParsedResourceMST.COLUMNS_STRING_ARRAY, null);
    }

    /// <summary>What the page of that web view has been sent.</summary>
    public static List<string> Js(string name) { return View(name).EvaluatedJS; }

    public void WriteVersion(string min, string current, string bundlePath = "Android/")
    {
        File.WriteAllText(VersionFile, "{\"android_min_version\":\"" + min + "\",\"android_current_version\":\"" + current +
            "\",\"android_store_url\":\"https://store.example/app\",\"bundle_current_path\":\"" + bundlePath + "\"}");
    }

    /// <summary>A new start of the player: the engine's objects and the static caches of the program's own classes.</summary>
    public static void ResetProgram()
    {
        Engine.Reset();
        typeof(AppEnvironmentSettings).GetField("instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        foreach (var field in new[] { "_userId", "_password", "_date" })
        {
            typeof(AccountManager).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, string.Empty);
        }
    }

    /// <summary>Creates the scene as the example does and runs until the content page has loaded.</summary>
    public WebViewObject Start()
    {
        Host.CreateScene();
        Assert(Engine.RunUntil(() => new[] { "WebViewObject", "Footer1", "Footer2", "Footer3" }.All(n => View(n) != null && View(n).URL != null)), "pages not loaded");
        return View("WebViewObject");
    }

    public static WebViewObject View(string name)
    {
        var g = GameObject.Find(name);
        return g == null ? null : g.GetComponent<WebViewObject>();
    }

    /// <summary>Hands a line to the host, as the example does, and runs a few frames.</summary>
    public void Post(string line, float seconds = 0.1f)
    {
        Assert(Host.Handle(line), "no target for " + line);
        Run(seconds);
    }

    public static void Run(float seconds)
    {
        Engine.RunUntil(() => false, seconds);
    }

    /// <summary>Runs until the open dialog shows and answers its message.</summary>
    public static string WaitDialog(float seconds = 15f)
    {
        Engine.RunUntil(() => DialogManager.Instance.Message != null, seconds);
        return DialogManager.Instance.Message;
    }

    private static void Assert(bool ok, string message)
    {
        if (!ok) throw new Xunit.Sdk.XunitException(message);
    }
}
