/*
 * Each test pairs a player, opens the About sheet and drives one of its buttons, then checks what
 * the app writes under DataDir, what it logs as events and which outside screen it opens. Saved
 * players are set up through the app's own FreeboxClass. The update check reads a version file
 * from the content host over HTTPS; VersionContent builds such a folder, and a null content starts
 * no such host.
 */
using AndroidStub;
using Xunit;

namespace FreeboxTelecommande.Tests;

/// <summary>The settings sheet (About), the saved-players manager and the update check.</summary>
public class SettingsTests
{
    /// <summary>Pairs player row (its code typed if asked), closes the success dialog and the promotion, opens the sheet.</summary>
    static void OpenSheet(AppRun app, int row = 0, string code = "12345678", bool promotion = false)
    {
        // Pair skips the code prompt when the row already has a saved code, so OpenSheet also
        // works after SaveTwoPlayers.
        app.Pair(row, code);
        app.Do("tap btnDialogSearch");
        // The banner is closed only when the caller expects it; the tests that pass AppRun.Content
        // ask for that.
        if (promotion)
        {
            app.WaitFor("bannerButtonClose");
            app.Do("tap bannerButtonClose");
        }
        app.Do("tap about");
        app.WaitFor("-- BottomSheetDialog --");
    }

    static void WaitForKey(AppRun app, string key)
    {
        // Waits until a player has recorded the key, then settles the host before the test checks
        // the events.
        AppRun.Until(() => Keys(app).Any(k => k.Contains(key)), () => $"no key '{key}':\n{string.Join("\n", Keys(app))}");
        Host.Settle();
    }

    static List<string> Keys(AppRun app) { lock (app.Devices.Keys) return app.Devices.Keys.ToList(); }

    /// <summary>
    /// Counts occurrences by splitting: "a X b X" split on X gives three parts, so the count is 2.
    /// </summary>
    static int Count(string screen, string text) => screen.Split(text).Length - 1;

    static void SaveTwoPlayers()
    {
        foreach (var (name, code) in AppRun.TwoPlayers) new FreeboxClass().PlayerCodeSave(null, name, code);
    }

    static string VersionContent(int version)
    {
        var dir = Directory.CreateTempSubdirectory("fbx-content").FullName;
        var folder = Directory.CreateDirectory(Path.Combine(dir, "repo/main/XamarinAndroid/FbxTelecommande")).FullName;
        File.WriteAllText(Path.Combine(folder, "fbxtelecommande_appversion.json"), "{\"app_version\":" + version + "}");
        return dir;
    }

    [Fact]
    public void Vibration_switch_is_saved_stops_vibrating_and_is_kept_after_a_restart()
    {
        string dataDir;
        using (var app = new AppRun())
        {
            dataDir = app.DataDir;
            OpenSheet(app);
            Assert.Contains("[x] switch_vibration", app.Screen);
            Assert.DoesNotContain("switch_nightMode", app.Screen); // API 33
            app.Do("back");
            app.Do("tap button5");
            app.WaitForEvent("vibrate: 30 ms");

            app.Do("tap about");
            app.Do("check switch_vibration off");
            // The switch is written to the preference file as soon as it changes.
            Assert.Contains("\"vibration\":false", File.ReadAllText(Path.Combine(dataDir, "shared_prefs", "appConfig.json")));
            app.Do("back");
            app.Do("tap button6");
            WaitForKey(app, "key=6 long=false code=12345678 -> 200");
            // Only the button5 tap vibrated; button6, sent after the switch went off, reached the
            // player without vibrating.
            Assert.Single(Host.Events, e => e.StartsWith("vibrate"));
        }
        // Reusing DataDir gives the second run the first run's preferences and database.
        using (var again = new AppRun(dataDir: dataDir))
        {
            OpenSheet(again);
            Assert.Contains("[ ] switch_vibration", again.Screen);
        }
    }

    [Fact]
    public void Night_mode_below_API_29_recreates_the_screen_and_keeps_the_pairing()
    {
        using var app = new AppRun(settings: ("ANDROID_API_LEVEL", "28"));
        OpenSheet(app, row: 1, code: "87654321");
        // Turning the switch off closes the sheet, so about is tapped again; turning it on then
        // recreates the activity in night mode.
        app.Do("check switch_nightMode off");
        app.Do("tap about");
        app.Do("check switch_nightMode on");
        app.WaitFor("== MainActivity (night) ==");
        Assert.DoesNotContain("BottomSheetDialog", app.Screen);
        // The recreated screen keeps the paired player, and keys still reach hd2 with its code.
        Assert.Contains("headerFreebox: Freebox Player Salon", app.Screen);
        app.Do("tap button5");
        WaitForKey(app, "hd2 key=5 long=false code=87654321 -> 200");
    }

    [Fact]
    public void Reconnect_closes_the_sheet_and_searches_again()
    {
        using var app = new AppRun();
        OpenSheet(app);
        // button_bluetooth closes the sheet and restarts the player search.
        app.Do("tap button_bluetooth");
        Assert.DoesNotContain("BottomSheetDialog", app.Screen);
        app.WaitFor("txtViewDialogFbxSearchTitle: Sélection");
    }

    [Fact]
    public void Player_manager_lists_each_saved_player_once_with_its_code()
    {
        using var app = new AppRun();
        SaveTwoPlayers();
        OpenSheet(app);
        app.Do("tap button_remote");
        var screen = app.Screen;
        Assert.Contains("== PlayerManager ==", screen);
        // The trailing newline keeps Freebox Player from also matching Freebox Player Salon.
        // Pairing row 0 in OpenSheet must not add a second row for a name that is already saved.
        Assert.Equal(1, Count(screen, "playerManagerListItemName: Freebox Player\n"));
        Assert.Equal(1, Count(screen, "playerManagerListItemName: Freebox Player Salon\n"));
        Assert.Contains("playerManagerListItemInputEdit: «12345678»", screen);
        Assert.Contains("playerManagerListItemInputEdit: «87654321»", screen);
    }

    [Fact]
    public void Player_manager_edit_and_delete_are_written_by_Save()
    {
        using var app = new AppRun();
        SaveTwoPlayers();
        OpenSheet(app);
        app.Do("tap button_remote");
        // #n picks list row n, so the code of row 1 is edited and row 0 is deleted.
        app.Do("type playerManagerListItemInputEdit#1 11112222");
        // A short tap only explains that deleting needs a long press, and both rows stay.
        app.Do("tap playerManagerListItemDelete#0");
        app.WaitForEvent("toast: Appuyez plus longtemps pour confirmer la suppression");
        Assert.Equal(2, Count(app.Screen, "playerManagerListItemName"));
        app.Do("hold playerManagerListItemDelete#0");
        // The deletion shows at once but is written only by Save, as the reopened manager
        // confirms.
        Assert.DoesNotContain("playerManagerListItemName: Freebox Player\n", app.Screen);
        app.Do("tap playerManagerButtonSave");
        app.WaitForEvent("toast: Les données ont été sauvegardées");
        app.WaitFor("== MainActivity ==");

        app.Do("tap about");
        app.Do("tap button_remote");
        Assert.Equal(1, Count(app.Screen, "playerManagerListItemName"));
        Assert.Contains("playerManagerListItemName: Freebox Player Salon\nplayerManagerListItemInputEdit: «11112222»", app.Screen);
    }

    [Fact]
    public void Player_manager_Cancel_writes_nothing_and_an_empty_table_shows_the_empty_view()
    {
        using var app = new AppRun();
        SaveTwoPlayers();
        OpenSheet(app);
        app.Do("tap button_remote");
        // After the first deletion the remaining row becomes #0, so both holds target #0.
        app.Do("hold playerManagerListItemDelete#0");
        app.Do("hold playerManagerListItemDelete#0");
        Assert.Contains("emptyDataView: Aucun player enregistré", app.Screen);
        app.Do("tap playerManagerButtonCancel");
        app.WaitFor("== MainActivity ==");
        app.Do("tap about");
        app.Do("tap button_remote");
        // Cancel dropped both deletions, so both rows are back.
        Assert.Equal(2, Count(app.Screen, "playerManagerListItemName"));
        app.Do("tap playerManagerButtonCancel");

        // Called with null, this is expected to remove every saved player.
        new FreeboxClass().PlayerCodeDelete(null);
        app.Do("tap about");
        app.Do("tap button_remote");
        Assert.Contains("emptyDataView: Aucun player enregistré", app.Screen);
        Assert.DoesNotContain("playerManagerListItemName", app.Screen);
    }

    [Fact]
    public void Update_check_with_another_version_offers_the_Play_store_page()
    {
        // The build's content folder holds a version file that the test expects to differ from the
        // app's version.
        using var app = new AppRun(content: AppRun.Content);
        OpenSheet(app, promotion: true);
        app.Do("tap button_upgrade");
        app.WaitFor("snackbar: Une nouvelle version est disponible [snackbar_action: Télécharger]");
        Assert.DoesNotContain("BottomSheetDialog", app.Screen);
        app.Do("tap snackbar_action");
        app.WaitForEvent("browser: https://play.google.com/store/apps/details?id=com.example.FreeboxTelecommande");
    }

    [Fact]
    public void Update_check_with_the_same_version_or_no_host_says_up_to_date()
    {
        // Version 1 is taken as the app's own version, and null starts no content host, so the
        // check cannot reach it. Each run is disposed before the next one binds the same ports.
        foreach (var content in new[] { VersionContent(1), null })
        {
            using var app = new AppRun(content: content);
            OpenSheet(app);
            app.Do("tap button_upgrade");
            app.WaitForEvent("toast: Vous êtes à jour.");
            Assert.DoesNotContain("snackbar", app.Screen);
        }
    }

    [Fact]
    public void Amazon_install_hides_the_subscription_and_sends_update_and_rating_to_Amazon()
    {
        // This installer makes the app hide the subscription button and point its rating and
        // update links to that store instead.
        using var app = new AppRun(content: AppRun.Content, settings: ("ANDROID_INSTALLER", "com.amazon.venezia"));
        OpenSheet(app, promotion: true);
        Assert.DoesNotContain("button_subscription", app.Screen);
        app.Do("tap button_rate");
        app.WaitForEvent("intent: android.intent.action.VIEW | data=https://www.amazon.fr/product-reviews/B07KFM3B6H");
        app.Do("back");
        app.Do("tap about");
        app.Do("tap button_upgrade");
        app.WaitFor("snackbar: Une nouvelle version est disponible");
        app.Do("tap snackbar_action");
        app.WaitForEvent("browser: https://www.amazon.fr/dp/B07KFM3B6H/");
    }

    [Fact]
    public void Subscription_button_shows_the_unpaid_label_and_opens_the_subscription_screen()
    {
        using var app = new AppRun();
        OpenSheet(app);
        // This is the label shown to a user who has not paid.
        app.WaitFor("[button_subscription: Retirer la publicité]");
        app.Do("tap button_subscription");
        app.WaitFor("== SubscriptionActivity ==");
    }

    [Fact]
    public void Share_mail_rate_developer_and_privacy_leave_the_app()
    {
        using var app = new AppRun();
        OpenSheet(app);
        // Each button must leave the app with the given line, and back returns to the sheet before
        // the next button is tapped.
        foreach (var (button, line) in new[]
        {
            ("button_share", "chooser \"Partage de l'app\": intent: android.intent.action.SEND | type=text/plain | TEXT=https://remote-app.example/"),
            ("button_mail", "chooser \"Envoi d'un commentaire\": intent: android.intent.action.SENDTO | data=mailto: | EMAIL=support@remote-app.example"),
            ("button_card", "browser: https://play.google.com/store/apps/developer?id=Example+Studio&hl=fr"),
            ("button_privacy", "browser: https://remote-app.example/privacy"),
            ("button_rate", "intent: android.intent.action.VIEW | data=https://play.google.com/store/apps/details?id=com.example.remotecontrol"),
        })
        {
            app.Do("tap " + button);
            app.WaitFor("== outside the app: " + line);
            app.Do("back");
        }
    }
}
