/*
 * Devices.Start gets no server, players or content here, so nothing answers and the launch state
 * stays visible: the dialog at Scan over the remote's header and first buttons.
 */
using Xunit;

namespace FreeboxTelecommande.Tests;

public class LaunchTests
{
    [Fact]
    public void Launch_shows_the_remote_under_the_search_dialog()
    {
        using var app = new AppRun(server: false, players: Array.Empty<(string, string)>());
        app.WaitFor("Recherche du Freebox server en cours...");
        Assert.Contains("== MainActivity ==", app.Screen);
        Assert.Contains("headerFreebox: Fbx", app.Screen);
        Assert.Contains("[power] [about] [button0]", app.Screen);
        Assert.Contains("txtViewDialogFbxSearchTitle: Scan", app.Screen);
    }
}
