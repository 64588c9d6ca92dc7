/*
 * Checks how the app reacts to its network, set through ANDROID_NETWORK at start and changed later
 * with the network command. No connection, mobile data or a FreeWifi access point opens a network
 * screen, while the home wifi keeps the remote. Values take the form kind or kind:ssid. Start runs
 * with no server and no players, so only the network screens matter.
 */
using System.Reflection;
using AndroidStub;
using Xunit;

namespace FreeboxTelecommande.Tests;

public class NetworkTests
{
    const string Local = "Vous êtes connecté au réseau local. Vous pouvez procéder au scan du réseau.";

    /// <summary>
    /// The network value goes in after any extra settings and, like them, is set only while the app
    /// starts; later changes go through the network command.
    /// </summary>
    static AppRun Start(string network, params (string, string)[] more) =>
        new(server: false, players: Array.Empty<(string, string)>(), settings: more.Append(("ANDROID_NETWORK", network)).ToArray());

    static void ShowsNetworkDialog(AppRun app, string text, string button)
    {
        // Waits for the network activity and then its text; the button label is read without
        // waiting.
        app.WaitFor("== NetworkActivity ==");
        app.WaitFor("dialogNetworkText: " + text);
        Assert.Contains($"[dialogNetworkButton: {button}]", app.Screen);
    }

    [Fact]
    public void No_network_shows_its_message_and_Configurer_opens_the_wifi_panel()
    {
        using var app = Start("wifi:Freebox-Maison");
        app.WaitFor("txtViewDialogFbxSearchTitle");
        app.Do("network none");
        ShowsNetworkDialog(app, "Aucune connexion à internet n'est disponible.", "Configurer");
        app.Do("back"); // the dialog cannot be cancelled
        Assert.Contains("Aucune connexion", app.Screen);
        app.Do("tap dialogNetworkButton");
        // At the default API level Configurer opens the wifi panel, while the API 28 test below
        // expects the full wifi settings instead.
        app.WaitFor("== outside the app: intent: android.settings.panel.action.WIFI ==");
    }

    [Fact]
    public void Mobile_data_asks_for_the_freebox_wifi()
    {
        using var app = Start("mobile");
        ShowsNetworkDialog(app, "Veuillez-vous connecter en Wifi, au réseau local de votre freebox.", "Configurer");
    }

    [Fact]
    public void FreeWifi_found_through_the_configured_networks_is_refused()
    {
        // An unknown link still carries the SSID, and a FreeWifi name there is refused just as on
        // a wifi link.
        using var app = Start("unknown:FreeWifi_secure");
        ShowsNetworkDialog(app, "Vous êtes connecté à un point d'accès FreeWifi.", "Configurer");
    }

    [Fact]
    public void Back_on_home_wifi_Continuer_returns_to_the_remote()
    {
        using var app = Start("wifi:FreeWifi");
        ShowsNetworkDialog(app, "Vous êtes connecté à un point d'accès FreeWifi.", "Configurer");
        app.Do("tap dialogNetworkButton");
        // The network changes while the app is outside at the wifi panel; the new state appears
        // only after back returns to the app.
        app.Do("network wifi:Freebox-Maison");
        app.Do("back");
        ShowsNetworkDialog(app, Local, "Continuer");
        app.Do("tap dialogNetworkButton");
        app.WaitFor("== MainActivity ==");
        app.WaitFor("txtViewDialogFbxSearchTitle");
        Assert.DoesNotContain(Host.Events, e => e.Contains("FATAL") || e.Contains("app closed"));
    }

    [Fact]
    public void Home_wifi_at_launch_and_after_a_change_opens_no_network_screen()
    {
        using var app = Start("wifi:Freebox-Maison");
        app.WaitFor("txtViewDialogFbxSearchTitle");
        // An unknown link whose SSID is the home one counts as home, so the remote stays on top.
        app.Do("network unknown:Freebox-Maison");
        Assert.StartsWith("== MainActivity ==", app.Screen);
    }

    [Fact]
    public void Below_API_29_Configurer_opens_the_wifi_settings_and_a_hidden_home_ssid_may_continue()
    {
        using var app = Start("mobile", ("ANDROID_API_LEVEL", "28"));
        ShowsNetworkDialog(app, "Veuillez-vous connecter en Wifi", "Configurer");
        app.Do("tap dialogNetworkButton");
        app.WaitFor("== outside the app: intent: android.settings.WIFI_SETTINGS ==");
        app.Do("network unknown:Freebox-Maison");
        app.Do("back");
        ShowsNetworkDialog(app, Local, "Continuer");
    }

    [Fact]
    public void The_remote_listens_only_while_resumed_and_gets_the_current_state_on_return()
    {
        // The revoked permission gives a Réglages button that takes the app outside, where the
        // network change below must show no dialog.
        using var app = Start("wifi:Freebox-Maison", ("ANDROID_REVOKED", "ACCESS_COARSE_LOCATION"));
        app.WaitFor("[btnDialogSearch: Réglages]");
        app.Do("tap btnDialogSearch");
        app.WaitFor("== outside the app: intent: android.settings.APPLICATION_DETAILS_SETTINGS");
        app.Do("network none");
        Assert.StartsWith("== outside the app", app.Screen);
        // On return the app reports the state that is current then, no connection, rather than the
        // one it left with.
        app.Do("back");
        ShowsNetworkDialog(app, "Aucune connexion à internet n'est disponible.", "Configurer");
    }

    [Fact]
    public void Remote_network_alert_shows_over_the_search_and_again_with_the_next_message()
    {
        using var app = Start("wifi:Freebox-Maison");
        app.WaitFor("txtViewDialogFbxSearchTitle");
        // The top activity and its utils field are private and are read by reflection, so renaming
        // Top or utils breaks this test.
        var main = Host.Invoke(() => (MainActivity)typeof(Host).GetProperty("Top", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        var utils = (Utils)typeof(MainActivity).GetField("utils", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);
        Host.Invoke(() => utils.AlertNetwork(main, "Connectivité", "Aucune connexion", "Configurer", () => Host.Log("first")));
        Assert.Contains("txtviewDialogText: Aucune connexion", app.Screen);
        // The first alert is disposed before the second is shown, and tapping the button must run
        // the second alert's action.
        Host.Invoke(utils.AlertNetworkDispose);
        Host.Invoke(() => utils.AlertNetwork(main, "Connectivité", "Wifi requis", "Continuer", () => Host.Log("second")));
        Assert.Contains("txtviewDialogText: Wifi requis", app.Screen);
        app.Do("tap btnDialogNetworkReco");
        app.WaitForEvent("second");
    }
}
