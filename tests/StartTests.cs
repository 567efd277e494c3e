/*
 * Checks start-up and the page commands: each test builds the scene with Host.CreateScene, either
 * directly or through AppHarness.Start, then runs engine frames and reads dialogs, the web views
 * named WebViewObject and Footer1 to Footer3, and the calls recorded by the SDK classes. A start
 * that fails shows a DialogManager message, and CloseAndQuit answers it and reports whether the
 * app quit. ResetProgram drops the AppEnvironmentSettings instance, so tests that restart set
 * their settings again after each reset. The captured console errors show which commands the app
 * could not handle.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using Xunit;

/// <summary>The start: the version check, the set-up of WeldaNex, the web view and its footers, the SDKs.</summary>
public class StartTests : AppHarness
{
    /// <summary>
    /// Tests of failed starts expect false, which shows that the start stopped before AppManager
    /// got a WebDisplay.
    /// </summary>
    private static bool HasWebDisplay { get { return GameObject.Find("AppManager").GetComponent<WebDisplay>() != null; } }

    /// <summary>Answers the open dialog, runs on, and tells whether the app quit.</summary>
    private static bool CloseAndQuit(bool ok)
    {
        DialogManager.Instance.Answer(ok);
        // Running for 0.2 seconds gives the app time to act on the answer before the quit flag is
        // read.
        Run(0.2f);
        return Application.IsQuitting;
    }

    [Fact]
    public void CurrentClientOpensTopPageAndSetsUpWeldaNex()
    {
        var view = Start();
        Assert.StartsWith("http://127.0.0.1:18080/top?token=", view.URL);
        Assert.Null(DialogManager.Instance.Message);
        Assert.True(HasWebDisplay);

        AudioClip clip = null;
        WeldaNex.Resource.Manager.Instance.GetObject<AudioClip>("RES_ID_SYSTEM_1", (id, obj) => clip = obj as AudioClip);
        Assert.True(Engine.RunUntil(() => clip != null));
        Assert.Equal("system_1", clip.name);
        // The app's own system_1 clip is loaded by resource ID and is expected to be 0.2 seconds
        // long.
        Assert.Equal(0.2f, clip.length, 3);
    }

    [Fact]
    public void OlderClientIsAskedToUpdate()
    {
        // The current version is above the client's 1.0.0 but the minimum is not, so an update is
        // only recommended and OK carries on to the pages without quitting.
        WriteVersion("1.0.0", "1.1.0");
        Host.CreateScene();
        Assert.Equal(AppCommonDef.APP_UPDATE_RECOMMENDATION_MESSAGE, WaitDialog());
        Assert.False(CloseAndQuit(true));
        Assert.True(Engine.RunUntil(() => View("WebViewObject") != null && View("WebViewObject").URL != null));

        // below the minimum: OK opens the store and quits, dismissing it says so and quits
        WriteVersion("1.1.0", "1.1.0");
        ResetProgram();
        Host.CreateScene();
        Assert.Equal(AppCommonDef.APP_UPDATE_MESSAGE, WaitDialog());
        Assert.True(CloseAndQuit(true));
        // OK opens the store address from the version file and nothing else.
        Assert.Equal(new[] { "https://store.example/app" }, Application.OpenedURLs);

        ResetProgram();
        Host.CreateScene();
        WaitDialog();
        // Dismissing the first dialog does not quit yet: a cancel message follows, and answering
        // it quits without opening the store.
        Assert.False(CloseAndQuit(false));
        Assert.Equal(AppCommonDef.APP_UPDATE_CANCEL_MESSAGE, WaitDialog());
        Assert.True(CloseAndQuit(true));
        Assert.Empty(Application.OpenedURLs);
        Assert.False(HasWebDisplay);
    }

    [Fact]
    public void VersionCheckErrorsQuit()
    {
        Server.Stop();
        Host.CreateScene();
        Assert.Equal(AppCommonDef.APP_VERSION_CHECK_NETWORK_ERROR, WaitDialog());
        Assert.True(CloseAndQuit(true));
        Assert.False(HasWebDisplay);
        Server.Start();

        // A server that is reachable but returns HTML gives the convert error rather than the
        // network error.
        System.IO.File.WriteAllText(VersionFile, "<html>not json</html>");
        ResetProgram();
        Host.CreateScene();
        Assert.Equal(AppCommonDef.APP_VERSION_CHECK_CONVERT_ERROR, WaitDialog());
        Assert.True(CloseAndQuit(true));

        // Both an empty and a null check address give the URL error. The reset comes first, so the
        // edit lands on the settings instance this start reads.
        foreach (var url in new[] { string.Empty, null })
        {
            ResetProgram();
            AppEnvironmentSettings.Instance.versionCheckURL[AppEnvironmentSettings.ENVIRONMENT_KIND.SANDBOX] = url;
            Host.CreateScene();
            Assert.Equal(AppCommonDef.APP_VERSION_CHECK_URL_ERROR, WaitDialog());
            Assert.True(CloseAndQuit(true));
        }
    }

    [Fact]
    public void VersionCheckTimesOutAfterTenSeconds()
    {
        // The listener accepts connections but never answers, so the version request hangs until
        // the app's own timeout.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            AppEnvironmentSettings.Instance.versionCheckURL[AppEnvironmentSettings.ENVIRONMENT_KIND.SANDBOX] = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/version.json";
            Host.CreateScene();
            // No dialog within nine seconds but one within the next three puts the timeout between
            // nine and twelve seconds.
            Assert.Null(WaitDialog(9f));
            Assert.Equal(AppCommonDef.APP_VERSION_CHECK_NETWORK_ERROR, WaitDialog(3f));
        }
        finally
        {
            silent.Stop();
        }
    }

    [Fact]
    public void MissingDatabaseQuitsBeforeWebDisplay()
    {
        // The harness copies the database in its constructor and restores it in Dispose, so
        // deleting it here is undone.
        System.IO.File.Delete(MasterDB);
        Host.CreateScene();
        Assert.Equal(AppCommonDef.APP_DBFILE_NOT_FOUND, WaitDialog());
        Assert.True(CloseAndQuit(true));
        Assert.False(HasWebDisplay);
    }

    [Fact]
    public void BundleModeRegistersTheManifestAndLoadsFromBundles()
    {
        using (var bundles = new FileServer())
        {
            AddResource(new WeldaNex.Resource.ParsedResourceMST("bgm_title", string.Empty, "Sound/", WeldaNex.Resource.ParsedResourceMST.PACK_TYPE.NORMAL, WeldaNex.Resource.ParsedResourceMST.LOAD_MODE.NORMAL, 1));
            WeldaNex.Database.Manager.DirectInsertQuery(MasterDB, new System.Collections.Generic.List<WeldaNex.Resource.ParsedBundleMST> { new WeldaNex.Resource.ParsedBundleMST(1, "sounds", 0, WeldaNex.Resource.ParsedBundleMST.BUNDLE_LOAD_MODE.NONPRELOAD) },
                WeldaNex.Resource.ParsedBundleMST.TABLE_NAME, WeldaNex.Resource.ParsedBundleMST.COLUMNS_STRING_ARRAY, null);
            // The version file's bundle path prefixes each bundle request, which is why the
            // manifest is requested at "v1/Android/Android".
            WriteVersion("1.0.0", "1.0.0", "v1/Android/");
            // ResetProgram discards the settings instance, so bundle mode is applied again before
            // each start.
            Action bundleMode = () =>
            {
                AppEnvironmentSettings.Instance.enableAssetBundle = true;
                AppEnvironmentSettings.Instance.assetBundleURL[AppEnvironmentSettings.ENVIRONMENT_KIND.SANDBOX] = bundles.BaseURL;
            };

            // no manifest served: handled as the version check's network error
            bundleMode();
            Host.CreateScene();
            Assert.Equal(AppCommonDef.APP_VERSION_CHECK_NETWORK_ERROR, WaitDialog());
            Assert.True(CloseAndQuit(true));
            Assert.Equal(1, bundles.Requests["v1/Android/Android"]);

            // Bundles are zip archives: the manifest's text names the one bundle, sounds, and that
            // bundle holds system_1's WAV under the name bgm_title.wav.
            bundles.Files["v1/Android/Android"] = FileServer.Zip(("AssetBundleManifest", Encoding.UTF8.GetBytes("sounds:\n")));
            bundles.Files["v1/Android/sounds"] = FileServer.Zip(("bgm_title.wav", System.IO.File.ReadAllBytes(System.IO.Path.Combine(Base, "Resources", "Sound", "system_1.wav"))));
            ResetProgram();
            bundleMode();
            Start();
            Assert.NotNull(WeldaNex.Resource.Manager.Instance.getAssetBundleManifest(AppWeldaNexBridge.MANIFEST_ID));
            AudioClip clip = null;
            WeldaNex.Resource.Manager.Instance.GetObject<AudioClip>("RES_ID_BGM_TITLE", (id, obj) => clip = obj as AudioClip);
            Assert.True(Engine.RunUntil(() => clip != null));
            Assert.Equal("bgm_title", clip.name);
            // The clip is named after its bundle entry, and the sounds bundle was downloaded only
            // once.
            Assert.Equal(1, bundles.Requests["v1/Android/sounds"]);
        }
    }

    [Fact]
    public void WebViewShowsTopPageAndFooters()
    {
        Start();
        Assert.Equal(AppCommonDef.FOOTER1_URL, View("Footer1").URL);
        // Footer2 starts higher, at 1743, and the other two start at 1920.
        Assert.Equal(new[] { 1920, 1743, 1920 }, new[] { "Footer1", "Footer2", "Footer3" }.Select(n => View(n).MarginTop));

        Post("WebViewObject getdevicetype");
        Post("WebViewObject getdevicename");
        Post("WebViewObject getclientdata");
        // The device name is the operating system and model joined by '#' and URL-escaped; the
        // client data JSON repeats it along with device type 2 and client version 1.0.0.
        string name = WWW.EscapeURL(SystemInfo.operatingSystem + "#" + SystemInfo.deviceModel);
        Assert.Equal(new[] {
            "setDeviceType(2)",
            "setDeviceName('" + name + "')",
            "setClientData('{\"devicename\":\"" + name + "\",\"devicetype\":2,\"clientversion\":\"1.0.0\"}')" }, Js("WebViewObject"));
    }

    [Fact]
    public void FooterCommands()
    {
        Start();
        Func<int[]> tops = () => new[] { "Footer1", "Footer2", "Footer3" }.Select(n => View(n).MarginTop).ToArray();
        // The chosen footer moves to 1743 and the others to 1920. A non-numeric ID changes
        // nothing, and 0 puts all three at 1920.
        Post("WebViewObject changefooter?footerid=1");
        Assert.Equal(new[] { 1743, 1920, 1920 }, tops());
        Post("WebViewObject changefooter?footerid=3");
        Assert.Equal(new[] { 1920, 1920, 1743 }, tops());
        Post("WebViewObject changefooter?footerid=x");
        Assert.Equal(new[] { 1920, 1920, 1743 }, tops());
        Post("WebViewObject changefooter?footerid=0");
        Assert.Equal(new[] { 1920, 1920, 1920 }, tops());

        foreach (var n in new[] { "Footer1", "Footer2", "Footer3" }) Js(n).Clear();
        Post("WebViewObject setenablefootermypage?enable=0");
        Post("WebViewObject setenablefootermenu?enable=1");
        Post("WebViewObject setenablefooter?enable=0");
        foreach (var n in new[] { "Footer1", "Footer2", "Footer3" })
        {
            // Each enable command reaches every footer, in the order it was posted.
            Assert.Equal(new[] { "setEnableMypage(0);", "setEnableMenu(1);", "setEnableAllButton(0);" }, Js(n));
        }
    }

    [Fact]
    public void FooterPostsReachTheContentPage()
    {
        var view = Start();
        // A footer's gotoparty is passed on to the content page and also plays system_1, whose
        // player object then exists.
        Post("Footer1 gotoparty");
        Assert.Equal(new[] { "gotoParty()" }, view.EvaluatedJS);
        Assert.NotNull(GameObject.Find("RES_ID_SYSTEM_1").GetComponent<WeldaNex.Audio.Player>());

        // back and forward move only when the content page allows
        Post("Footer2 goback");
        // With only one page in the history, both moves are ignored.
        Post("Footer2 goforward");
        Assert.False(view.CanGoBack() || view.CanGoForward());
        Post("WebViewObject gotostartpage");
        Assert.True(Engine.RunUntil(() => view.CanGoBack()));
        // Once the new page has loaded, the script next to last sent to Footer2 turns its back
        // button on.
        Assert.Equal("setEnableGoBack(1);", Js("Footer2")[Js("Footer2").Count - 2]);
        // The extra time lets the page from the history finish loading before the check.
        Post("Footer2 goback", 0.3f);
        Assert.True(view.CanGoForward() && !view.CanGoBack());
        Post("Footer2 goforward", 0.3f);
        Assert.True(view.CanGoBack() && !view.CanGoForward());

        view.EvaluatedJS.Clear();
        Post("Footer2 pagereload");
        Post("Footer2 unknown");
        // pagereload reloads the content page, and the unknown footer command sends nothing.
        Assert.Equal(new[] { "location.reload()" }, view.EvaluatedJS);
    }

    [Fact]
    public void TopPageThatFailsToLoadIsLoadedAgain()
    {
        var top = AppEnvironmentSettings.Instance.appTopURL_Android;
        top[AppEnvironmentSettings.ENVIRONMENT_KIND.SANDBOX] = "http://127.0.0.1:18080/missing";
        Host.CreateScene();
        Assert.Equal(AppCommonDef.WEBVIEW_LOAD_ERROR, WaitDialog());
        // The address is restored before OK is answered, so the reload after the error uses the
        // working address.
        top[AppEnvironmentSettings.ENVIRONMENT_KIND.SANDBOX] = "http://127.0.0.1:18080/top";
        DialogManager.Instance.Answer(true);
        Assert.True(Engine.RunUntil(() => View("WebViewObject").URL != null));
    }

    [Fact]
    public void OpenBrowserAndBadCommands()
    {
        var view = Start();
        // The escaped URL, with its own query, is decoded once and opened unchanged.
        Post("WebViewObject openbrowser?url=" + WWW.EscapeURL("https://example.com/a?b=c&d=e"));
        Assert.Equal(new[] { "https://example.com/a?b=c&d=e" }, Application.OpenedURLs);

        Post("WebViewObject nosuchcommand");
        // A known command without its required parameter is logged in the same way as an unknown
        // one, and neither sends any script to the page.
        Post("WebViewObject purchaseexecute");
        Assert.Contains("nosuchcommand", Errors);
        Assert.Contains("command : purchaseexecute", Errors);
        Assert.Empty(view.EvaluatedJS);
    }

    [Fact]
    public void StartRequestsPushPermissionAndStartsAdjust()
    {
        Start();
        Assert.True(GameObject.Find("FelloPush").GetComponent<FelloPush>().RequestedOverlayPermission);
        Assert.Equal(AppCommonDef.ADJUST_APP_TOKEN, com.adjust.sdk.Adjust.StartedConfig.appToken);
        // With currentEnvironment unchanged, Adjust starts in sandbox; switching the setting to
        // production after the reset changes that.
        Assert.Equal(com.adjust.sdk.AdjustEnvironment.Sandbox, com.adjust.sdk.Adjust.StartedConfig.environment);

        ResetProgram();
        AppEnvironmentSettings.Instance.currentEnvironment = AppEnvironmentSettings.ENVIRONMENT_KIND.PRODUCTION;
        Start();
        Assert.Equal(com.adjust.sdk.AdjustEnvironment.Production, com.adjust.sdk.Adjust.StartedConfig.environment);
    }

    [Fact]
    public void AnalyticsAndPushTags()
    {
        Start();
        Post("WebViewObject adjustevent?eventcode=e1");
        Post("WebViewObject adjustevent?eventcode=e2&revenue=120&hash=h1");
        Post("WebViewObject adjustevent?eventcode=e2&revenue=120&hash=h1");
        // A non-numeric revenue drops the event and logs an error. An event without revenue has
        // none, and a repeated event is tracked twice.
        Post("WebViewObject adjustevent?eventcode=e3&revenue=abc&hash=h2");
        var events = com.adjust.sdk.Adjust.TrackedEvents;
        Assert.Equal(new[] { "e1", "e2", "e2" }, events.Select(e => e.eventToken));
        Assert.Null(events[0].revenue);
        Assert.Equal(120.0, events[2].revenue);
        Assert.Equal("JPY", events[2].currency);
        Assert.Contains("adjustevent", Errors);

        Post("WebViewObject sendusertag?usertagkey=k1&usertagvalue=v1");
        Assert.Equal("v1", OneSignal.Tags["k1"]);
        // Deleting the only tag leaves no tags.
        Post("WebViewObject deleteusertag?usertagkey=k1");
        Assert.Empty(OneSignal.Tags);
    }
}
