/*
 * Drives the page commands end to end: each test starts the scene with AppHarness.Start, posts
 * command lines aimed at the content view, runs engine frames, and then reads the result from
 * sound player objects, PlayerPrefs, the token in the view's URL, the script sent back to the
 * page, or the purchase classes. Sound players are found as scene objects named by resource ID, so
 * the file added as bgm_a plays under RES_ID_BGM_A. ResetProgram restarts the app but keeps
 * PlayerPrefs, which the restart tests depend on.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Purchasing;
using WeldaNex.Audio;
using Xunit;

/// <summary>The pages' commands for sound, credentials and purchases.</summary>
public class CommandTests : AppHarness
{
    /// <summary>
    /// Returns null rather than throwing when no object has that name, so a muted play can be shown
    /// to have created no player.
    /// </summary>
    private static Player Player(string resID)
    {
        var g = GameObject.Find(resID);
        return g == null ? null : g.GetComponent<Player>();
    }

    /// <summary>
    /// Throws if the player does not exist, so callers use it only after a play that creates one.
    /// </summary>
    private static AudioSource Source(string resID) { return Player(resID).GetComponent<AudioSource>(); }

    private static string[] Token(WebViewObject view)
    {
        // Takes everything after "?token=", which is seven characters long, so ".../top?token=ABC"
        // yields "ABC". The decrypted text splits on tabs into a timestamp, user ID, password and
        // a last field.
        var token = view.URL.Substring(view.URL.IndexOf("?token=") + 7);
        return EncryptUtility.DecryptRJ256(token).Split('\t');
    }

    [Fact]
    public void PlayBgmLoopsAndReplacesTheCurrentOne()
    {
        // Five-second clips outlast the 1.2-second waits, so any stop seen afterwards comes from
        // the next command and not from the clip ending.
        AddSound("bgm_a", 5f);
        AddSound("bgm_b", 5f);
        Start();
        Post("WebViewObject playbgm?fileid=bgm_a&volume=50", 1.2f);
        Assert.True(Source("RES_ID_BGM_A").loop && Source("RES_ID_BGM_A").isPlaying);
        // The volume is a percentage, so 50 becomes 0.5, compared to three decimals.
        Assert.Equal(0.5f, Source("RES_ID_BGM_A").volume, 3);

        Post("WebViewObject playbgm?fileid=bgm_b&volume=50", 1.2f);
        Assert.True(Player("RES_ID_BGM_A").IsStop);
        Assert.True(Source("RES_ID_BGM_B").isPlaying);

        // With no fileid, the command stops the current track without starting another.
        Post("WebViewObject playbgm", 1.2f);
        Assert.True(Player("RES_ID_BGM_B").IsStop);
    }

    [Fact]
    public void PlaySeCallsBackWhenAsked()
    {
        var view = Start();
        // system_1 ships with the app's resources, so no AddSound is needed; callback=1 asks for a
        // reply.
        Post("WebViewObject playse?fileid=system_1&volume=30&callback=1");
        // The reply comes only once the effect has finished, so this polls for up to four seconds
        // instead of running a fixed time.
        Assert.True(Engine.RunUntil(() => view.EvaluatedJS.Contains("isPlaySeSuccessed(true, 'system_1')"), 4f));
        Assert.True(Player("RES_ID_SYSTEM_1").IsStop);
        Assert.Equal(0.3f, Source("RES_ID_SYSTEM_1").volume, 3);

        view.EvaluatedJS.Clear();
        Post("WebViewObject playse?fileid=system_1&volume=30", 3f);
        Assert.True(Player("RES_ID_SYSTEM_1").IsStop);
        Assert.Empty(view.EvaluatedJS);
    }

    [Fact]
    public void StopSeStopsSesAndVoices()
    {
        AddSound("se_long", 5f);
        AddSound("voice_long", 5f);
        Start();
        Post("WebViewObject playse?fileid=se_long&volume=100");
        Post("WebViewObject playse?fileid=voice_long&volume=100");
        // The voice file is classed as a voice, so the stop that follows shows that stopse covers
        // voices as well as effects.
        Assert.Equal(AUDIO_TYPE.VOICE, Player("RES_ID_VOICE_LONG").Type);
        Post("WebViewObject stopse", 0.8f);
        Assert.True(Player("RES_ID_SE_LONG").IsStop && Player("RES_ID_VOICE_LONG").IsStop);

        Post("WebViewObject playse?fileid=se_long&volume=100");
        Assert.False(Player("RES_ID_SE_LONG").IsStop);
        Post("WebViewObject stopse?fileid=se_long", 0.05f);
        Assert.True(Player("RES_ID_SE_LONG").IsStop);
    }

    [Fact]
    public void SoundSettingOutlivesARestart()
    {
        AddSound("se_long", 5f);
        Start();
        Post("WebViewObject setsoundsetting?enable=0");
        Post("WebViewObject playse?fileid=se_long&volume=100");
        Post("WebViewObject playbgm?fileid=se_long&volume=100");
        Assert.Null(Player("RES_ID_SE_LONG"));

        // The muted setting lives in PlayerPrefs, so it survives the restart and keeps blocking
        // playback until it is enabled again.
        ResetProgram();
        Start();
        Post("WebViewObject playse?fileid=se_long&volume=100");
        Assert.Null(Player("RES_ID_SE_LONG"));
        Post("WebViewObject setsoundsetting?enable=1");
        Post("WebViewObject playse?fileid=se_long&volume=100");
        Assert.False(Player("RES_ID_SE_LONG").IsStop);
    }

    [Fact]
    public void SavedCredentialGoesIntoTheToken()
    {
        var view = Start();
        // Encrypted tab-separated timestamp, user ID, password and empty field, URL-escaped as the
        // page sends it.
        var credential = WWW.EscapeURL(EncryptUtility.EncryptRJ256("20261214000000\tu1\tp1\t"));
        Post("WebViewObject saveusercredential?credenticalstring=" + credential);
        Assert.Equal("isSaveUserCredentialFinish(true)", view.EvaluatedJS.Last());
        Assert.Equal("u1", PlayerPrefs.GetString("uid"));
        // The user ID is stored as given; the password is stored encrypted, and only decrypting it
        // gives p1 back.
        Assert.NotEqual("p1", PlayerPrefs.GetString("pass"));
        Assert.Equal("p1", EncryptUtility.DecryptRJ256(PlayerPrefs.GetString("pass")));

        var first = view.URL;
        Post("WebViewObject gotostartpage");
        // Waiting for a back entry as well as a changed URL makes sure the new page has finished
        // loading.
        Assert.True(Engine.RunUntil(() => view.URL != first && view.CanGoBack()));
        var token = Token(view);
        Assert.Equal(new[] { "u1", "p1", "" }, token.Skip(1));
        Assert.True(System.DateTime.TryParseExact(token[0], "yyyyMMddHHmmss", null, System.Globalization.DateTimeStyles.None, out _));

        // ResetProgram empties AccountManager's cached fields, so the credentials in the new
        // start's token must come from PlayerPrefs.
        ResetProgram();
        Assert.Equal(new[] { "u1", "p1" }, Token(Start()).Skip(1).Take(2));

        AccountManager.Instance.UserReset();
        view = AppHarness.View("WebViewObject");
        first = view.URL;
        Post("WebViewObject gotostartpage");
        Assert.True(Engine.RunUntil(() => view.URL != first));
        Assert.DoesNotContain("u1", Token(view));
        Assert.DoesNotContain("p1", Token(view));
    }

    [Fact]
    public void BadCredentialIsRejected()
    {
        var view = Start();
        // One credential has an empty user ID and the other is not encrypted text; both are
        // refused.
        foreach (var text in new[] { WWW.EscapeURL(EncryptUtility.EncryptRJ256("20261214000000\t\tp1\t")), "garbage" })
        {
            Post("WebViewObject saveusercredential?credenticalstring=" + text);
            Assert.Equal("isSaveUserCredentialFinish(false)", view.EvaluatedJS.Last());
        }
        Assert.False(PlayerPrefs.HasKey("uid") || PlayerPrefs.HasKey("pass"));
    }

    [Fact]
    public void PurchaseListAndUnpaidPurchase()
    {
        var view = Start();
        Post("WebViewObject purchasegetitemlist");
        // Every configured product is expected with price 120 and "¥120", joined by commas into
        // one array.
        var list = string.Join(",", AppCommonDef.PURCHASE_PRODUCT_ID_LIST.Select(id =>
            "{\"productId\":\"" + id + "\", \"price\":120, \"localizedPriceString\":\"¥120\"}"));
        Assert.Equal("getPurchaseList([" + list + "])", view.EvaluatedJS.Last());

        Post("WebViewObject purchaseexecute?productid=" + AppCommonDef.PURCHASE_PRODUCT_ID_LIST[0]);
        // With DeliverPurchases left false, the purchase fails and nothing stays pending.
        Assert.Equal("purchaseFailed()", view.EvaluatedJS.Last());
        Assert.Empty(Purchaser.Instance.GetPendingProducts());
    }

    [Fact]
    public void DeliveredPurchaseIsReportedAndConfirmed()
    {
        var view = Start();
        StandInStore.DeliverPurchases = true;
        Post("WebViewObject purchaseexecute?productid=" + AppCommonDef.PURCHASE_PRODUCT_ID_LIST[1]);
        Assert.True(Engine.RunUntil(() => view.EvaluatedJS.Any(js => js.StartsWith("purchaseSuccess("))));
        Assert.Single(StandInStore.Confirmed);
        Assert.Matches("^purchaseSuccess\\(\\{\"price\":120, \"eventCd\":\"YOUR_ADJUST_EVENT_TOKEN\", \"hash\":\"\\w+\", \"backend\":0\\},120,9\\)$", view.EvaluatedJS.Last());
        Assert.Empty(Purchaser.Instance.GetPendingProducts());
    }

    [Fact]
    public void RefusedPurchaseStaysPending()
    {
        using (var api = new FileServer())
        {
            api.Files["Purchase/PurchaseExec/"] = System.Text.Encoding.UTF8.GetBytes("{\"ErrorCode\":1}");
            var view = Start();
            // The API address is switched only after Start, so only the purchase request reaches
            // this server.
            AppEnvironmentSettings.Instance.apiURL_Android[AppEnvironmentSettings.ENVIRONMENT_KIND.SANDBOX] = api.BaseURL;
            StandInStore.DeliverPurchases = true;
            Post("WebViewObject purchaseexecute?productid=" + AppCommonDef.PURCHASE_PRODUCT_ID_LIST[0]);
            Assert.True(Engine.RunUntil(() => view.EvaluatedJS.Contains("purchaseFailed()")));
            Assert.Equal(1, api.Requests["Purchase/PurchaseExec/"]);
            // The refused purchase was sent once, stays pending and is not confirmed to the store.
            Assert.Single(Purchaser.Instance.GetPendingProducts());
            Assert.Empty(StandInStore.Confirmed);
        }
    }

    [Fact]
    public void PurchasePendingFromBeforeIsSentAgain()
    {
        StandInStore.PendingAtNextInitialize.Add(AppCommonDef.PURCHASE_PRODUCT_ID_LIST[2]);
        var view = Start();
        Assert.Single(Purchaser.Instance.GetPendingProducts());
        // Asking for the item list sends the earlier pending purchase again; its success carries
        // backend 1 where a new purchase carries 0.
        Post("WebViewObject purchasegetitemlist");
        Assert.True(Engine.RunUntil(() => view.EvaluatedJS.Any(js => js.StartsWith("purchaseSuccess("))));
        Assert.Contains("\"backend\":1}", view.EvaluatedJS.Last());
        Assert.Single(StandInStore.Confirmed);
        Assert.Empty(Purchaser.Instance.GetPendingProducts());
    }
}
