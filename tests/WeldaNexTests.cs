/*
 * Tests for the WeldaNex helper that clones objects, the audio Player, the SQLite-backed
 * Database.Manager and the asset-loading Resource.Manager. Time passes only through Engine.Frame
 * and Engine.RunUntil, which run frames until a condition holds or a time limit ends. Most tests
 * build a SQLite file holding the resource and bundle tables in a private temp folder, register it
 * as db code 1, and then query rows or request assets. The constructor and Dispose reset the
 * engine and close every database, so singleton state does not carry over from one test to the
 * next. Bundle tests fetch zipped bundles from a local FileServer that counts requests per file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using WeldaNex.Audio;
using WeldaNex.Resource;
using Xunit;
using DB = WeldaNex.Database.Manager;
using LM = WeldaNex.Resource.ParsedResourceMST.LOAD_MODE;
using PT = WeldaNex.Resource.ParsedResourceMST.PACK_TYPE;
using RM = WeldaNex.Resource.Manager;

public class WeldaNexTests : IDisposable
{
    /// <summary>
    /// Read once for the whole class and reused as the content of every wav entry that the
    /// FileServer serves.
    /// </summary>
    private static readonly byte[] Wav = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Resources", "Sound", "system_1.wav"));
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "weldanex-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Kept so that Dispose can restore stderr even if a test redirected it and then failed before
    /// restoring it.
    /// </summary>
    private readonly TextWriter _stderr = Console.Error;
    /// <summary>
    /// Set only by the sprite test, which creates a folder inside the build's Resources directory
    /// that Dispose has to remove.
    /// </summary>
    private string _sheet;
    private FileServer _server;

    public WeldaNexTests()
    {
        Engine.Reset();
        Directory.CreateDirectory(_dir);
    }

    public void Dispose()
    {
        Console.SetError(_stderr);
        // Databases are closed before their folder is deleted below.
        DB.Instance.CloseAll();
        Engine.Reset();
        if (_server != null) _server.Dispose();
        if (_sheet != null) Directory.Delete(_sheet, true);
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Values bind in order to the ? placeholders. All of them are strings, and SQLite column
    /// affinity stores "-1" in an INTEGER column as a number.
    /// </summary>
    private static void Exec(SQLiteDB db, string sql, params string[] values)
    {
        var q = new SQLiteQuery(db, sql);
        foreach (var v in values) q.Bind(v);
        q.Step();
        q.Release();
    }

    private static void CreateTables(SQLiteDB db)
    {
        // The column order matters, because the positional INSERT in the encrypted test follows
        // it.
        Exec(db, "CREATE TABLE RES_ID_INFO_MST (RESOURCE_ID TEXT PRIMARY KEY, RESOURCE_NAME TEXT, RESOURCE_SUB_NAME TEXT, RESOURCE_PATH TEXT, BUNDLE_ID INTEGER, PACK_TYPE INTEGER, LOAD_MODE INTEGER)");
        Exec(db, "CREATE TABLE BUNDLE_INFO_MST (BUNDLE_ID INTEGER PRIMARY KEY, BUNDLE_NAME TEXT, PARENT_BUNDLE_ID INTEGER, LOAD_MODE INTEGER)");
    }

    // A database file in the temp folder with both tables and the given rows.
    private string MakeDB(ParsedResourceMST[] res, params ParsedBundleMST[] bundles)
    {
        var path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".db");
        var db = new SQLiteDB();
        db.Open(path);
        CreateTables(db);
        // The schema connection is closed first, because DirectInsertQuery works from the path
        // alone.
        db.Close();
        DB.DirectInsertQuery(path, res.ToList(), ParsedResourceMST.TABLE_NAME, ParsedResourceMST.COLUMNS_STRING_ARRAY, null);
        DB.DirectInsertQuery(path, bundles.ToList(), ParsedBundleMST.TABLE_NAME, ParsedBundleMST.COLUMNS_STRING_ARRAY, null);
        return path;
    }

    // Registers the file as db code 1 and opens it.
    private static void Open(string path)
    {
        // Code 1 is the one that ParsedResourceMST(1) and RM.Instance.Init(1, ...) refer to.
        DB.Instance.AddDBInfo(1, path);
        DB.Instance.OpenDB(1);
    }

    private static ParsedResourceMST Res(string name, string path, int bundle = -1, LM load = LM.NORMAL)
    {
        // The sub name is null. The assertions expect the ID to be "RES_ID_" plus the upper-cased
        // name, so "a" becomes RES_ID_A, or the upper-cased sub name when one is given, so "icon"
        // becomes RES_ID_ICON.
        return new ParsedResourceMST(name, null, path, PT.NORMAL, load, bundle);
    }

    private static ParsedBundleMST Bundle(int id, string name)
    {
        return new ParsedBundleMST(id, name, 0, ParsedBundleMST.BUNDLE_LOAD_MODE.NONPRELOAD);
    }

    // Asks Resource.Manager for an asset and runs frames until it answers.
    private static T Get<T>(string id) where T : UnityEngine.Object
    {
        UnityEngine.Object got = null;
        var fired = false;
        // The answer may come in a later frame, so the callback only records it.
        RM.Instance.GetObject<T>(id, (rid, o) => { fired = true; got = o; });
        // RunUntil returns false if its time limit ends first, and this assertion turns that into
        // a failure.
        Assert.True(Engine.RunUntil(() => fired, 10), "no answer for " + id);
        // The cast yields null both for a null answer and for an object of another type.
        return got as T;
    }

    /// <summary>
    /// A tuple lets Assert.Equal compare all three components at once and print them on failure.
    /// </summary>
    private static (float, float, float) V(Vector3 v) { return (v.x, v.y, v.z); }

    [Fact]
    public void CreateWorkPutsCloneUnderOwner()
    {
        var owner = new GameObject("owner").transform;
        owner.localPosition = new Vector3(10f, 0f, 0f);
        var prefab = new GameObject("prefab");
        prefab.transform.localPosition = new Vector3(1f, 2f, 3f);
        prefab.transform.localScale = new Vector3(2f, 3f, 4f);

        var clone = WeldaNex.Utility.CreateWork(prefab, owner);

        Assert.NotSame(prefab, clone);
        Assert.Same(owner, clone.transform.parent);
        Assert.Equal((1f, 2f, 3f), V(clone.transform.localPosition));
        // The world position adds the owner's offset: 10 + 1 = 11 on x. The owner has unit scale,
        // so the local scale is unchanged.
        Assert.Equal((11f, 2f, 3f), V(clone.transform.position));
        Assert.Equal((2f, 3f, 4f), V(clone.transform.localScale));
    }

    // An SE player of the shipped 0.2 s clip at default 0.8 and mix 0.5, counting end callbacks.
    private static Player NewPlayer(int[] ends)
    {
        var clip = Resources.Load<AudioClip>("Sound/system_1");
        // The expected steady volume is the default 0.8 times the mix factor 0.5, which is 0.4.
        var player = Player.Create("RES_ID_SYSTEM_1", clip, AUDIO_TYPE.SE, 0.8f);
        player.setUpMain(false);
        player.setMixedVolumeFactor(0.5f);
        player._endCB = () => ends[0]++;
        // Start it, then a frame with a fresh clock for the fades.
        Engine.Frame();
        Engine.Frame();
        return player;
    }

    [Fact]
    public void PlayerFadesInThenStopsOnceAtClipEnd()
    {
        var ends = new int[1];
        var player = NewPlayer(ends);
        var clock = Stopwatch.StartNew();
        player.FadeIn(0.5f);
        var source = player.GetComponent<AudioSource>();
        Assert.True(source.isPlaying);

        // After 0.25 s of a 0.5 s fade the volume should be roughly half of 0.4. The wide range
        // allows for frame timing.
        Engine.RunUntil(() => false, 0.25f);
        Assert.InRange(source.volume, 0.01f, 0.39f);
        Assert.Equal(0, ends[0]);

        // The clip is 0.2 s long, yet the stop is expected no sooner than 0.45 s after the fade
        // began.
        Assert.True(Engine.RunUntil(() => player.IsStop, 3f));
        Assert.InRange(clock.Elapsed.TotalSeconds, 0.45, 2.0);
        Assert.Equal(0.4f, source.volume, 3);
        // The extra 0.1 s gives a late or duplicate end callback time to appear before the count
        // is checked.
        Engine.RunUntil(() => false, 0.1f);
        Assert.Equal(1, ends[0]);
    }

    [Fact]
    public void PlayerPauseHoldsAndFadeOutStopsOnce()
    {
        var ends = new int[1];
        var player = NewPlayer(ends);
        player.Play();
        var source = player.GetComponent<AudioSource>();
        player.Pause();
        // Held past the clip's length: not stopped, no callback.
        Engine.RunUntil(() => false, 0.3f);
        Assert.False(source.isPlaying);
        Assert.False(player.IsStop);
        Assert.Equal(0, ends[0]);

        player.Play();
        player.FadeOut(0.1f);
        Assert.True(Engine.RunUntil(() => player.IsStop, 2f));
        Engine.RunUntil(() => false, 0.1f);
        // The fade out takes the volume all the way to 0.
        Assert.Equal(0f, source.volume);
        Assert.False(source.isPlaying);
        // Stopping again is no new end.
        player.Stop();
        // The count is still 1 after the explicit Stop on an already stopped player.
        Assert.Equal(1, ends[0]);
    }

    [Fact]
    public void DatabaseParsesRowsByIdAndByName()
    {
        // The second row is named sheet with sub name icon, so its ID is RES_ID_ICON. It is also a
        // SPRITE with FORCE_BUNDLE in bundle 3.
        Open(MakeDB(new[] { Res("system_1", "Sound/"), new ParsedResourceMST("sheet", "icon", "Ui/", PT.SPRITE, LM.FORCE_BUNDLE, 3) }));

        var row = new ParsedResourceMST(1);
        Assert.True(row.ParseByPK("RES_ID_SYSTEM_1"));
        // The null sub name reads back as "", and the default bundle is -1.
        Assert.Equal(("system_1", "", "Sound/", -1), (row.ResourceName, row.ResourceSubName, row.ResourcesRelativePath, row.BundleID));
        var byName = new ParsedResourceMST(1);
        // Parse looks up by resource name, not by ID.
        Assert.True(byName.Parse("sheet"));
        Assert.Equal(("RES_ID_ICON", "icon", 3, PT.SPRITE, LM.FORCE_BUNDLE), (byName.ResourceID, byName.ResourceSubName, byName.BundleID, byName.PackType, byName.LoadMode));

        Assert.False(new ParsedResourceMST(1).ParseByPK("RES_ID_NONE"));
        Assert.False(new ParsedResourceMST(1).Parse("none"));
        // A db code never added.
        Assert.False(new ParsedResourceMST(7).ParseByPK("RES_ID_SYSTEM_1"));

        // A bundle row reverted to a dictionary reads back whole.
        var bundle = new ParsedBundleMST(1);
        // The row goes from object to dictionary and back, through the Revert call exposed by
        // BundleRow.
        Assert.True(bundle.Parse(new BundleRow().Reverted));
        Assert.Equal((3, "main", 2, ParsedBundleMST.BUNDLE_LOAD_MODE.PRELOAD), (bundle.BundleID, bundle.BundleName, bundle.ParentBundleID, bundle.LoadMode));
    }

    /// <summary>
    /// Exists only to expose Revert to the test.
    /// </summary>
    private class BundleRow : ParsedBundleMST
    {
        public BundleRow() : base(3, "main", 2, BUNDLE_LOAD_MODE.PRELOAD) { }
        public Dictionary<string, string> Reverted { get { return Revert(); } }
    }

    [Fact]
    public void DirectQueriesInsertSelectAndDelete()
    {
        var path = MakeDB(new ParsedResourceMST[0]);
        var progress = new List<int>();
        // The progress callback receives 1 and then 2 for the two rows. The bundle insert passes
        // no callback, so the list ends at {1, 2}.
        DB.DirectInsertQuery(path, new List<ParsedResourceMST> { Res("a", null), Res("b", "P/", 2) },
            ParsedResourceMST.TABLE_NAME, ParsedResourceMST.COLUMNS_STRING_ARRAY, null, progress.Add);
        DB.DirectInsertQuery(path, new List<ParsedBundleMST> { new ParsedBundleMST(2, "main", 0, ParsedBundleMST.BUNDLE_LOAD_MODE.PRELOAD) },
            ParsedBundleMST.TABLE_NAME, ParsedBundleMST.COLUMNS_STRING_ARRAY, null);
        Assert.Equal(new[] { 1, 2 }, progress);
        // A second row with the same ID is refused, not written over the first.
        Assert.ThrowsAny<Exception>(() => DB.DirectInsertQuery(path, new List<ParsedResourceMST> { Res("b", "Q/") },
            ParsedResourceMST.TABLE_NAME, ParsedResourceMST.COLUMNS_STRING_ARRAY, null));

        var rows = DB.DirectSelectQuery(path, "SELECT * FROM RES_ID_INFO_MST ORDER BY RESOURCE_ID");
        var cols = ParsedResourceMST.COLUMNS_STRING_ARRAY;
        // Row a: NULL path and empty sub name both read as "".
        Assert.Equal(new[] { "RES_ID_A", "a", "", "", "-1", "0", "0" }, cols.Select(c => rows[0][c]));
        Assert.Equal(new[] { "RES_ID_B", "b", "", "P/", "2", "0", "0" }, cols.Select(c => rows[1][c]));
        // Although the NULL path reads back as "", it is stored as NULL, because IS NULL yields 1.
        Assert.Equal("1", DB.DirectSelectQuery(path, "SELECT RESOURCE_PATH IS NULL AS N FROM RES_ID_INFO_MST ORDER BY RESOURCE_ID")[0]["N"]);
        var bundle = Assert.Single(DB.DirectSelectQuery(path, "SELECT * FROM BUNDLE_INFO_MST"));
        // The PRELOAD mode of the bundle reads back as "1".
        Assert.Equal(new[] { "2", "main", "0", "1" }, ParsedBundleMST.COLUMNS_STRING_ARRAY.Select(c => bundle[c]));

        DB.DirectDeleteQuery(path, ParsedResourceMST.TABLE_NAME);
        Assert.Empty(DB.DirectSelectQuery(path, "SELECT * FROM RES_ID_INFO_MST"));
    }

    [Fact]
    public void EncryptedDatabaseReadsWithPasswordAcrossReopen()
    {
        var path = Path.Combine(_dir, "keyed.db");
        var db = new SQLiteDB();
        db.Open(path);
        // Keying the database before any table exists encrypts the whole file.
        db.Key("s3cret");
        CreateTables(db);
        Exec(db, "INSERT INTO RES_ID_INFO_MST VALUES (?,?,?,?,?,?,?)", "RES_ID_SYSTEM_1", "system_1", "", "Sound/", "-1", "0", "0");
        db.Close();
        var head = new byte[15];
        using (var f = File.OpenRead(path)) f.ReadExactly(head);
        // A plain SQLite file begins with the 15 ASCII bytes "SQLite format 3", so a different
        // header shows that the file is encrypted.
        Assert.NotEqual("SQLite format 3", Encoding.ASCII.GetString(head));

        // The password has to be set before Open, so the manager opens the file with it. ReOpenAll
        // below must apply it again.
        DB.Instance.Init("s3cret", true);
        Open(path);
        var row = new ParsedResourceMST(1);
        Assert.True(row.ParseByPK("RES_ID_SYSTEM_1"));
        Assert.Equal("Sound/", row.ResourcesRelativePath);
        DB.Instance.CloseAll();
        DB.Instance.ReOpenAll();
        Assert.True(new ParsedResourceMST(1).ParseByPK("RES_ID_SYSTEM_1"));
    }

    [Fact]
    public void ResourceNormalRowLoadsFromResourcesInAnyCase()
    {
        // In a bundle but NORMAL and not forced: still from Resources (no bundle row or manifest exists).
        Open(MakeDB(new[] { Res("system_1", "Sound/", 1) }));
        RM.Instance.Init(1, false);

        // The ID is given in mixed case, and the lookup is expected to ignore case.
        var clip = Get<AudioClip>("res_id_System_1");
        Assert.Equal("system_1", clip.name);
        // The length is compared to 2 decimal places.
        Assert.Equal(0.2f, clip.length, 2);
        Assert.Null(Get<AudioClip>("RES_ID_NONE"));
        Assert.True(RM.Instance.HasResourceID("RES_ID_SYSTEM_1"));
        Assert.False(RM.Instance.HasResourceID("RES_ID_NONE"));
    }

    [Fact]
    public void ResourceSpriteRowPicksSubNameFromSheet()
    {
        var sheet = "WeldaNexSheet" + Guid.NewGuid().ToString("N");
        _sheet = Path.Combine(AppContext.BaseDirectory, "Resources", sheet);
        Directory.CreateDirectory(_sheet);
        // The sheet folder holds sprites a and b, but not c.
        File.WriteAllBytes(Path.Combine(_sheet, "a.png"), new byte[] { 1 });
        File.WriteAllBytes(Path.Combine(_sheet, "b.png"), new byte[] { 2 });
        // Row c names a sprite that is absent from the sheet.
        Open(MakeDB(new[] { new ParsedResourceMST(sheet, "b", "", PT.SPRITE, LM.NORMAL, -1), new ParsedResourceMST(sheet, "c", "", PT.SPRITE, LM.NORMAL, -1) }));
        RM.Instance.Init(1, false);

        Assert.Equal("b", Get<Sprite>("RES_ID_B").name);

        var errors = new StringWriter();
        // stderr is captured because the error for the missing sprite is expected to be written
        // during GetObject itself. The callback is never awaited.
        Console.SetError(errors);
        RM.Instance.GetObject<Sprite>("RES_ID_C", (id, o) => { });
        Console.SetError(_stderr);
        Assert.Contains("Error: ", errors.ToString());
        Assert.Contains("spriteName=c", errors.ToString());
    }

    // Serves bundle "main" (bgm_a, bgm_b; needs "dep") and "dep", opens the rows and registers the manifest.
    private void ServeBundles(bool force, params ParsedResourceMST[] rows)
    {
        _server = new FileServer();
        // The manifest text lists main as depending on dep.
        _server.Files["manifest"] = FileServer.Zip(("AssetBundleManifest", Encoding.UTF8.GetBytes("main: dep\ndep:\n")));
        _server.Files["main"] = FileServer.Zip(("bgm_a.wav", Wav), ("bgm_b.wav", Wav));
        _server.Files["dep"] = FileServer.Zip(("shared.wav", Wav));
        Open(MakeDB(rows, Bundle(1, "main"), Bundle(2, "dep")));
        var www = new WWW(_server.BaseURL + "manifest");
        Assert.True(Engine.RunUntil(() => www.isDone, 10));
        // Init runs before the manifest is registered, and the manifest is tied to the server's
        // base URL.
        RM.Instance.Init(1, force);
        RM.Instance.addAssetBundleManifest(0, www.assetBundle.LoadAsset<AssetBundleManifest>("AssetBundleManifest"), _server.BaseURL);
    }

    [Fact]
    public void ResourceForceBundleRowLoadsFromBundleAfterDependency()
    {
        ServeBundles(false, Res("bgm_a", "", 1, LM.FORCE_BUNDLE));
        UnityEngine.Object got = null;
        var fired = false;
        RM.Instance.GetObject<AudioClip>("RES_ID_BGM_A", (id, o) => { fired = true; got = o; });
        // Pending: the bundle and its dependency.
        Assert.Contains("2File(s)", RM.Instance.StaticGetProgress());
        Assert.Contains("main>", RM.Instance.StaticLoadingLog);

        Assert.True(Engine.RunUntil(() => fired, 10));
        var clip = Assert.IsType<AudioClip>(got);
        Assert.Equal(("bgm_a", 0.2f), (clip.name, (float)Math.Round(clip.length, 2)));
        // The dependency and the bundle are each downloaded exactly once.
        Assert.Equal(1, _server.Requests.GetValueOrDefault("dep"));
        Assert.Equal(1, _server.Requests.GetValueOrDefault("main"));
        // Done: nothing pending and the queue emptied.
        Assert.Equal("", RM.Instance.StaticGetProgress());
        Assert.DoesNotContain("main>", RM.Instance.StaticLoadingLog);
    }

    [Fact]
    public void ResourceBundleThatCannotBeFoundAnswersNull()
    {
        // Bundle 1's manifest was never registered; bundle 5 has no row.
        Open(MakeDB(new[] { Res("bgm_a", "", 1, LM.FORCE_BUNDLE), Res("bgm_b", "", 5, LM.FORCE_BUNDLE) }, Bundle(1, "main")));
        RM.Instance.Init(1, false);

        Assert.Null(Get<AudioClip>("RES_ID_BGM_A"));
        Assert.Null(Get<AudioClip>("RES_ID_BGM_B"));
    }

    [Fact]
    public void ResourceForcedModeLoadsBundledRowsWithOneDownload()
    {
        // The rows are NORMAL, but forced mode sends them to their bundle.
        ServeBundles(true, Res("bgm_a", "", 1), Res("bgm_b", "", 1));
        var got = new Dictionary<string, UnityEngine.Object>();
        RM.Instance.GetObject<AudioClip>("RES_ID_BGM_A", (id, o) => got[id] = o);
        RM.Instance.GetObject<AudioClip>("RES_ID_BGM_B", (id, o) => got[id] = o);

        Assert.True(Engine.RunUntil(() => got.Count == 2, 10));
        Assert.Equal(new[] { "bgm_a", "bgm_b" }, got.Values.Select(o => o.name).OrderBy(n => n));
        // Two assets from the same bundle share a single download of it and of its dependency.
        Assert.Equal(1, _server.Requests["main"]);
        Assert.Equal(1, _server.Requests["dep"]);
    }
}
