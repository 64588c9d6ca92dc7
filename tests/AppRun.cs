using System.Reflection;
using Android.BillingClient.Api;
using AndroidStub;
using Freebox;
using FreeboxTelecommande;
using Xunit;
using Xamarin.Facebook.Ads;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FreeboxTelecommande.Tests;

/// <summary>One run of the app on the Android stand-in, with the device stand-ins it needs.</summary>
sealed class AppRun : IDisposable
{
    public static readonly (string name, string code)[] TwoPlayers = { ("Freebox Player", "12345678"), ("Freebox Player Salon", "87654321") };
    public static readonly string Content = Path.Combine(AppContext.BaseDirectory, "content");

    public readonly Devices Devices;
    public readonly string DataDir;

    public AppRun(bool server = true, (string name, string code)[] players = null, string content = null, string dataDir = null, params (string name, string value)[] settings)
    {
        // A null players array means the two default players. An empty array starts no mDNS
        // advertiser, and with server false as well, no web host at all unless content is given.
        Devices = Devices.Start(server, players ?? TwoPlayers, content);
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("fbx-data").FullName;
        BillingStandIn.Reset();
        AdStandIn.Reset();
        // The variables exist only while Host.Start runs and are cleared in finally even if it
        // throws, so none of them leaks into the next run.
        foreach (var s in settings) Environment.SetEnvironmentVariable(s.name, s.value);
        Host.Output = null;
        try { Host.Start(typeof(MainActivity).Assembly, DataDir); }
        finally { foreach (var s in settings) Environment.SetEnvironmentVariable(s.name, null); }
    }

    public string Screen => Device.Screen();

    public void Do(string command)
    {
        Device.Do(command);
        Host.Settle();
    }

    /// <summary>Polls until done, failing with failure() after ms.</summary>
    public static void Until(Func<bool> done, Func<string> failure, int ms = 10000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        // done is checked before the deadline, so a condition that is already true passes even
        // with ms 0; otherwise it is retried every 20 ms.
        while (!done())
        {
            if (DateTime.UtcNow > end) Assert.Fail(failure());
            Thread.Sleep(20);
        }
    }

    public void WaitFor(string text, int ms = 10000) =>
        Until(() => Screen.Contains(text), () => $"'{text}' not shown:\n{Screen}\n{string.Join("\n", Host.Events)}", ms);

    public void WaitForEvent(string text, int ms = 10000) =>
        Until(() => Host.Events.Any(e => e.Contains(text)), () => $"no event '{text}':\n{string.Join("\n", Host.Events)}\n{Screen}", ms);

    /// <summary>Searches, picks the player at row and pairs it with code (typed only when asked).</summary>
    public void Pair(int row = 0, string code = "12345678")
    {
        WaitFor("Sélection");
        Do($"pick lvDialogList {row}");
        Do("tap btnFbxSearchList");
        if (Screen.Contains("btnFbxCodeSubmit"))
        {
            Do("type txtViewInput " + code);
            Do("tap btnFbxCodeSubmit");
        }
        WaitFor("Succès");
    }

    public void Dispose()
    {
        Host.Stop();
        Devices.Dispose();
    }
}
