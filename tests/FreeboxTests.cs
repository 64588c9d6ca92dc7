using AndroidStub;
using SQLite;
using Xunit;

namespace FreeboxTelecommande.Tests;

public class FreeboxTests
{
    // Every key button of the remote screen and the key it sends.
    const string Buttons = "power=power button0=0 button1=1 button2=2 button3=3 button4=4 button5=5 button6=6 button7=7 button8=8 button9=9 " +
        "buttonVolPlus=vol_inc buttonVolMoins=vol_dec buttonMute=mute buttonBack=red buttonMenu=green buttonInfo=yellow buttonSearch=blue " +
        "buttonUp=up buttonDown=down buttonLeft=left buttonRight=right buttonOK=ok buttonProgPlus=prgm_inc buttonProgMoins=prgm_dec buttonFree=home " +
        "buttonReward=bwd buttonLecture=play buttonPause=pause buttonForward=fwd buttonRecord=rec";

    /// <summary>
    /// Returns name=code strings. The query has no ORDER BY, so callers compare the result only
    /// with empty or one-element arrays.
    /// </summary>
    static string[] Saved(AppRun app)
    {
        using var db = new SQLiteConnection(Path.Combine(app.DataDir, "database.db"));
        return db.Query<FreeboxPlayer>("SELECT * FROM FreeboxPlayer").Select(p => p.name + "=" + p.code).ToArray();
    }

    // Waits up to 5 s for n events that contain text; returns how many there are.
    static int Count(string text, int n = 0)
    {
        // With the default n of 0 the loop never runs and the count is taken at once. The real
        // count is returned, so asserting that it equals n also fails when more events arrive than
        // expected.
        var end = DateTime.UtcNow.AddSeconds(5);
        while (Host.Events.Count(e => e.Contains(text)) < n && DateTime.UtcNow < end) Thread.Sleep(20);
        return Host.Events.Count(e => e.Contains(text));
    }

    // Does a typed command and waits for the one key it sends to reach a player; returns what the player printed.
    static string Send(AppRun app, string command)
    {
        int n;
        // Keys is locked because Devices.Answer adds to it from the web host's threads. The line
        // at the old count is the first request after the command, and any later request is
        // ignored.
        lock (app.Devices.Keys) n = app.Devices.Keys.Count;
        Device.Do(command);
        AppRun.Until(() => { lock (app.Devices.Keys) return app.Devices.Keys.Count > n; }, () => $"'{command}' reached no player:\n{string.Join("\n", Host.Events)}", 5000);
        lock (app.Devices.Keys) return app.Devices.Keys[n];
    }

    [Fact]
    public void Search_lists_each_player_once_and_a_picked_row_shows_the_validate_button()
    {
        using var app = new AppRun();
        app.WaitFor("Recherche du player sur le réseau local...");
        app.WaitFor("Sélection");
        // A newline is appended so the second row matches even when it is the last line of the
        // screen.
        Assert.Contains("lvDialogList[0]: Freebox Player\nlvDialogList[1]: Freebox Player Salon\n", app.Screen + "\n");
        // Devices lets each mDNS query get its own answer, so a player can be heard more than
        // once. A third row would mean one was listed twice.
        Assert.DoesNotContain("lvDialogList[2]", app.Screen);
        Assert.DoesNotContain("btnFbxSearchList", app.Screen);
        app.Do("pick lvDialogList 1");
        Assert.Contains("[btnFbxSearchList: Valider]", app.Screen);
        app.Do("tap btnFbxSearchList");
        Assert.Contains("Veuillez saisir le code de la télécommande du player", app.Screen);
    }

    [Fact]
    public void Code_prompt_refuses_empty_short_and_long_codes_and_saves_a_valid_one_under_the_player_name()
    {
        using var app = new AppRun();
        app.WaitFor("Sélection");
        app.Do("pick lvDialogList 1");
        app.Do("tap btnFbxSearchList");
        // Three refused lengths: 0, 3 and 21 characters. Together with the 4 accepted below and
        // the 20 accepted in A_wrong_code, they bound the accepted length to 4 through 20.
        foreach (var (code, error) in new[] { ("", "Entrez un code"), ("123", "Le code est trop court"), ("123456789012345678901", "Le code est trop long") })
        {
            if (code != "") app.Do("type txtViewInput " + code);
            app.Do("tap btnFbxCodeSubmit");
            Assert.Contains("txtViewInputLayout error: " + error, app.Screen);
            Assert.DoesNotContain("Succès", app.Screen);
            Assert.Empty(Saved(app));
        }
        app.Do("type txtViewInput 4321");
        app.Do("tap btnFbxCodeSubmit");
        Assert.Contains("txtViewDialogFbxSearchTitle: Succès", app.Screen);
        // The code is saved under the picked row's name without being checked against the player,
        // which expects another code.
        Assert.Equal(new[] { "Freebox Player Salon=4321" }, Saved(app));
        app.Do("tap btnDialogSearch");
        Assert.DoesNotContain("txtViewDialogFbxSearchTitle", app.Screen);
        Assert.Contains("headerFreebox: Freebox Player Salon", app.Screen);
    }

    [Fact]
    public void A_saved_player_pairs_again_without_the_code_prompt_and_with_its_saved_code()
    {
        using var app = new AppRun();
        app.Pair(0, "12345678");
        app.Do("tap btnDialogSearch");
        foreach (var row in new[] { 0, 1 })
        {
            app.Do("tap about");
            app.Do("tap button_bluetooth");
            app.WaitFor("Sélection");
            app.Do($"pick lvDialogList {row}");
            app.Do("tap btnFbxSearchList");
            // Row 0 already has a saved code, so Valider pairs at once and the key goes out with
            // that code to hd1, the first advertised player.
            if (row == 0)
            {
                Assert.Contains("txtViewDialogFbxSearchTitle: Succès", app.Screen);
                app.Do("tap btnDialogSearch");
                Assert.Equal("hd1 key=1 long=false code=12345678 -> 200", Send(app, "tap button1"));
            }
        }
        // Another player's name has no saved code.
        Assert.Contains("[btnFbxCodeSubmit: Valider]", app.Screen);
    }

    [Fact]
    public void Every_button_tapped_and_held_and_the_volume_keys_reach_the_chosen_player_and_vibrate()
    {
        using var app = new AppRun();
        app.Pair(1, "87654321");
        app.Do("tap btnDialogSearch");
        // An entry such as buttonVolPlus=vol_inc splits into the view id and the key name the
        // player should record.
        foreach (var (id, key) in Buttons.Split(' ').Select(b => (b.Split('=')[0], b.Split('=')[1])))
        {
            Assert.Equal($"hd2 key={key} long=false code=87654321 -> 200", Send(app, "tap " + id));
            Assert.Equal($"hd2 key={key} long=true code=87654321 -> 200", Send(app, "hold " + id));
        }
        Assert.Equal("hd2 key=vol_inc long=false code=87654321 -> 200", Send(app, "key volume_up"));
        Assert.Equal("hd2 key=vol_dec long=false code=87654321 -> 200", Send(app, "key volume_down"));
        // The 31 buttons, each tapped and held, plus the two volume keys make 64 requests in this
        // loop. Count then waits for as many 30 ms vibrations as there are recorded lines, one per
        // request.
        var keys = app.Devices.Keys.Count;
        Assert.Equal(keys, Count("vibrate: 30 ms", keys));
        Assert.Null(Host.Events.FirstOrDefault(e => e.StartsWith("snackbar")));
    }

    [Fact]
    public void A_wrong_code_or_a_silent_player_gives_a_snackbar_whose_Reconnecter_searches_again()
    {
        using var app = new AppRun();
        app.Pair(0, "12345678901234567890"); // 20 characters, the longest accepted
        app.Do("tap btnDialogSearch");
        // The prompt accepted the 20-character code, but the player expects another, so it answers
        // 403.
        Assert.Equal("hd1 key=1 long=false code=12345678901234567890 -> 403", Send(app, "tap button1"));
        Assert.Equal("hd1 key=2 long=true code=12345678901234567890 -> 403", Send(app, "hold button2"));
        Assert.Equal(2, Count("snackbar: Le code entré n'est pas bon [Reconnecter]", 2));
        // Count without n does not wait; the two snackbars above already show that both requests
        // have failed.
        Assert.Equal(0, Count("vibrate"));
        app.Do("tap snackbar_action");
        Assert.Contains("Recherche du Freebox server en cours...", app.Screen);
        app.WaitFor("Sélection");
        // Row 0 now has the wrong code saved, so no prompt appears and Valider pairs straight
        // away.
        app.Do("pick lvDialogList 0");
        app.Do("tap btnFbxSearchList");
        app.Do("tap btnDialogSearch");
        app.Devices.Dispose(); // the players stop answering
        // Dispose stopped the web host and mDNS and cleared their fields, so the later Dispose
        // from AppRun does nothing. A request that gets no answer gives the generic error, not the
        // wrong-code message.
        app.Do("tap button3");
        app.Do("hold button4");
        Assert.Equal(2, Count("snackbar: Une erreur est survenue [Reconnecter]", 2));
        Assert.Equal(0, Count("vibrate"));
    }

    [Fact]
    public void No_server_or_no_player_ends_in_Echec_with_Recommencer()
    {
        // With server false the web host still listens for the players, but api_version answers
        // 404, so the search stops at the server step.
        using (var app = new AppRun(server: false))
        {
            app.WaitFor("Le freebox server n'a pas pu être trouvé.");
            Assert.Contains("txtViewDialogFbxSearchTitle: Echec", app.Screen);
            Assert.Contains("[btnDialogSearchHelp:", app.Screen);
            Assert.Contains("[btnDialogSearch: Recommencer]", app.Screen);
            app.Do("tap btnDialogSearch");
            Assert.Contains("Recherche du Freebox server en cours...", app.Screen);
            app.WaitFor("Le freebox server n'a pas pu être trouvé.");
        }
        // An empty player list starts no mDNS advertiser, so the server is found but no player
        // answers.
        using (var app = new AppRun(players: Array.Empty<(string, string)>()))
        {
            app.WaitFor("Il n'y a pas de Freebox player sur le réseau local.");
            Assert.Contains("txtViewDialogFbxSearchTitle: Echec", app.Screen);
            Assert.Contains("[btnDialogSearch: Recommencer]", app.Screen);
            Assert.DoesNotContain("lvDialogList", app.Screen);
        }
    }

    [Fact]
    public void Help_opens_the_support_dialog_which_sends_the_diagnostic_mail_only_with_consent()
    {
        using var app = new AppRun(server: false);
        app.WaitFor("Recommencer");
        app.Do("tap btnDialogSearchHelp");
        Assert.Contains("[btnValidSupport: Envoyer]", app.Screen);
        app.Do("tap btnCancelSupport");
        Assert.DoesNotContain("btnValidSupport", app.Screen);
        app.Do("tap btnDialogSearchHelp");
        app.Do("tap btnValidSupport");
        Assert.Equal(1, Count("toast: Le consentement est requis pour contacter le support."));
        Assert.Contains("btnValidSupport", app.Screen);
        app.Do("check checkBoxConsent on");
        app.Do("tap btnValidSupport");
        app.WaitForEvent("chooser \"Demande d'assistance\"", 15000);
        var mail = Host.Events.Single(e => e.Contains("Demande d'assistance"));
        Assert.Contains("intent: android.intent.action.SENDTO | data=mailto: | EMAIL=support@remote-app.example", mail);
        // The web host is up for the players, so the server lookup gets a 404 reply, which
        // WebException reports as a protocol error rather than a connection failure.
        Assert.Contains("Server:fbx server: WebException=ProtocolError", mail);
        // Id and ip are both the player's advertised address, because ZeroconfResolver uses the
        // address as Id.
        Assert.Contains("resp name:Freebox Player / resp id:127.0.0.2 / resp ip:127.0.0.2", mail);
        Assert.Contains("resp name:Freebox Player Salon / resp id:127.0.0.3 / resp ip:127.0.0.3", mail);
        Assert.Contains("service name:_hid._udp.local.", mail);
        Assert.Contains("player liste:0", mail);
    }

    [Fact]
    public void Only_a_revoked_network_or_location_permission_stops_the_search_and_Reglages_opens_the_app_settings()
    {
        // Revoking coarse location stops the search at a Permissions state whose button opens the
        // app's details settings.
        using (var app = new AppRun(settings: ("ANDROID_REVOKED", "ACCESS_COARSE_LOCATION")))
        {
            app.WaitFor("txtViewDialogFbxSearchTitle: Permissions");
            Assert.Contains("les permissions doivent être activées.\n\nCliquez sur paramètres de l'application > autorisations", app.Screen);
            app.Do("tap btnDialogSearch");
            Assert.Contains("intent: android.settings.APPLICATION_DETAILS_SETTINGS | data=package:com.example.FreeboxTelecommande", app.Screen);
        }
        // Without VIBRATE the search and keys go on, without vibration.
        using (var app = new AppRun(settings: ("ANDROID_REVOKED", "VIBRATE")))
        {
            app.Pair();
            app.Do("tap btnDialogSearch");
            Assert.Equal("hd1 key=ok long=false code=12345678 -> 200", Send(app, "tap buttonOK"));
            app.Do("wait 0");
            Assert.Null(Host.Events.FirstOrDefault(e => e.StartsWith("vibrate") || e.StartsWith("snackbar")));
        }
    }
}
