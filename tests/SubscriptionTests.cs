/*
 * Drives the remote app end to end through text commands, checking its subscription screen, its
 * billing replies and its ads by reading the rendered screen text and the host's event log. Each
 * test builds a paired run with Paired, sometimes seeding purchases or ad fill first, and then
 * uses OpenSubscription to reach the offer or Return to make the remote resume. BillingStandIn and
 * AdStandIn keep purchases and counters that the app's calls change, so asserts on
 * Acknowledgements and Loads depend on the exact order of the steps before them.
 */
using Android.BillingClient.Api;
using AndroidStub;
using Xamarin.Facebook.Ads;
using Xunit;

namespace FreeboxTelecommande.Tests;

public class SubscriptionTests
{
    /// <summary>
    /// The offer button's text once billing has returned the price, so waiting for it means the
    /// screen is ready.
    /// </summary>
    const string Offer = "subscriptionButton: 2,99 €/mois";

    /// <summary>Starts the app, runs before (the stand-ins' account and ads), pairs and taps "Continuer", which shows the ads.</summary>
    static AppRun Paired(string content = null, Action before = null)
    {
        var app = new AppRun(content: content);
        // Runs after the app starts and before pairing, so any purchase or fill it sets is in
        // place when the first ads request follows "Continuer".
        before?.Invoke();
        app.Pair();
        app.Do("tap btnDialogSearch");
        return app;
    }

    /// <summary>Opens the subscription screen from the settings sheet and waits for the offer or the subscriber's text.</summary>
    static void OpenSubscription(AppRun app, string shown = Offer)
    {
        app.Do("tap about");
        app.Do("tap button_subscription");
        app.WaitFor(shown);
    }

    /// <summary>Leaves the remote for an outside screen and comes back: OnResume, so ShowNativeAds.</summary>
    static void Return(AppRun app, string button = "button_rate")
    {
        app.Do("tap about");
        app.Do("tap " + button);
        app.Do("back");
    }

    [Fact]
    public void Subscription_screen_offers_the_price_and_the_purchase_comes_back_cancelled()
    {
        using var app = Paired();
        app.Do("tap about");
        Assert.Contains("button_subscription: Retirer la publicité", app.Screen);
        string waiting = null;   // the screen once the activity is created, before billing answers
        // The posted capture queues behind the tap within the same Invoke, so it snapshots the
        // screen as soon as the activity exists, ahead of the asynchronous billing reply.
        Host.Invoke(() => { Device.Do("tap button_subscription"); Host.Post(() => waiting = app.Screen); });
        app.WaitFor(Offer);
        Assert.Contains("subscriptionWaitingText: En cours de connexion, patientez...", waiting);
        Assert.Contains("subscriptionTitle: Retirer la publicité", app.Screen);
        app.Do("tap subscriptionButton");
        app.WaitFor("subscriptionButton: S'abonner");
        // A cancelled purchase is logged as an event, and the screen then offers a retry under the
        // "S'abonner" label instead of the price.
        Assert.Contains("billing: purchase flow for abonnement1 cancelled", Host.Events);
        Assert.Contains("Vous avez annulé", app.Screen);
        Assert.Contains("subscriptionButtonDismiss: Non merci", app.Screen);
        app.Do("tap subscriptionButtonDismiss");
        Assert.StartsWith("== MainActivity ==", app.Screen);
    }

    [Fact]
    public void Subscriber_sees_the_management_dialog_whose_button_opens_the_subscriptions_page()
    {
        // An acknowledged, purchased purchase that exists before pairing makes the app start as a
        // subscriber, so the button reads "Réglages" instead of the price.
        using var app = Paired(before: () => BillingStandIn.AddPurchase("abonnement1", PurchaseState.Purchased, true));
        OpenSubscription(app, "subscriptionButton: Réglages");
        Assert.Contains("subscriptionTitle: Gestion de l'abonnement", app.Screen);
        app.Do("tap subscriptionButton");
        app.WaitFor("== outside the app: browser: https://play.google.com/store/account/subscriptions?sku=abonnement1");
        app.Do("back");
        Assert.Contains("subscriptionButtonDismiss: Quitter", app.Screen);
        app.Do("tap subscriptionButtonDismiss");
        Assert.StartsWith("== MainActivity ==", app.Screen);
    }

    [Fact]
    public void Only_a_new_purchased_purchase_is_acknowledged_and_only_once()
    {
        using var app = Paired();
        OpenSubscription(app);
        var pending = BillingStandIn.AddPurchase("abonnement1", PurchaseState.Pending, false);
        var owned = BillingStandIn.AddPurchase("abonnement1", PurchaseState.Purchased, true);
        // A status of 0 delivers both purchases as a successful update, but one is pending and the
        // other is already acknowledged, so neither is acknowledged and the offer stays.
        BillingStandIn.Update(0, new[] { pending, owned });
        Host.Settle();
        Assert.Equal(0, BillingStandIn.Acknowledgements);
        Assert.Contains(Offer, app.Screen);

        var bought = BillingStandIn.AddPurchase("abonnement1", PurchaseState.Purchased, false);
        BillingStandIn.Update(0, new[] { bought });
        app.WaitFor("subscriptionTitle: Abonné");
        Assert.True(bought.IsAcknowledged);
        // Sending the now acknowledged purchase again must not acknowledge it a second time, so
        // the count stays at 1.
        BillingStandIn.Update(0, new[] { bought });
        Host.Settle();
        Assert.Equal(1, BillingStandIn.Acknowledgements);
        Assert.Contains("subscriptionButton: Réglages", app.Screen);
    }

    [Fact]
    public void Billing_errors_show_their_dialogs_and_connection_comes_back()
    {
        using var app = Paired();
        OpenSubscription(app);
        // Each code goes to Update with no purchases and must bring up its own title; for example
        // -3 gives "Expiration". The last one, 6, leaves the "Connexion" button, and tapping it
        // reconnects and shows the offer again.
        foreach (var (code, title) in new[] { (-3, "Expiration"), (2, "Indisponibilité"), (-1, "Déconnexion"), (7, "Gestion de l'abonnement"), (6, "Erreur") })
        {
            BillingStandIn.Update(code, null);
            app.WaitFor("subscriptionTitle: " + title);
        }
        Assert.Contains("subscriptionButton: Connexion", app.Screen);
        app.Do("tap subscriptionButton");
        app.WaitFor(Offer);

        // Dropping the billing connection shows the failure dialog, and its main button retries
        // the connection.
        BillingStandIn.Disconnect();
        app.WaitFor("subscriptionTitle: Échec de connexion");
        Assert.Contains("subscriptionButtonDismiss: Quitter", app.Screen);
        app.Do("tap subscriptionButton");
        app.WaitFor(Offer);
    }

    [Fact]
    public void Only_a_purchased_purchase_counts_and_a_subscriber_loads_no_ad()
    {
        using var app = Paired(before: () => BillingStandIn.AddPurchase("abonnement1", PurchaseState.Pending, false));
        // The pending purchase does not count, so the first ads load still happens.
        app.WaitForEvent("ads: load");
        BillingStandIn.AddPurchase("abonnement1", PurchaseState.Purchased, true);
        Return(app);   // the call after a promotion only counts; the next one would load
        Return(app);
        // For a non-subscriber the second Return would load, so Loads staying at 1 shows that the
        // purchased purchase stops it.
        Assert.Equal(1, AdStandIn.Loads);
        app.Do("tap about");
        Assert.Contains("button_subscription: Gestion de l'abonnement", app.Screen);
    }

    [Fact]
    public void No_fill_shows_the_promotion_whose_image_opens_its_link()
    {
        using var app = Paired(AppRun.Content);
        app.WaitFor("suppressbannerpub: Supprimer les pubs");
        // Exactly one image load is logged, and it tells which of the two promoted apps was
        // picked, so the expected link follows it.
        var image = Host.Events.Single(e => e.StartsWith("glide: ")).Contains("app_notes") ? "notes" : "minuteur";
        app.Do("tap dialog_image");
        app.WaitFor("== outside the app: browser: https://content.example/apps/" + image);
        app.Do("back");
        Assert.DoesNotContain("suppressbannerpub", app.Screen);
    }

    [Fact]
    public void Promotion_closes_counts_one_call_then_its_stop_button_opens_the_subscription_screen()
    {
        using var app = Paired(AppRun.Content);
        app.WaitFor("suppressbannerpub");
        app.Do("tap bannerButtonClose");
        Assert.DoesNotContain("suppressbannerpub", app.Screen);
        // After the promotion is closed, the first Return only counts and the second one loads
        // again and brings the promotion back.
        Return(app);
        Assert.Equal(1, AdStandIn.Loads);
        Return(app);
        Assert.Equal(2, AdStandIn.Loads);
        app.WaitFor("suppressbannerpub");
        app.Do("tap suppressbannerpub");
        app.WaitFor(Offer);
    }

    [Fact]
    public void Promotion_shows_nothing_for_an_empty_list_or_a_silent_host()
    {
        // A content folder whose app list is empty; the loop runs once with it and once with no
        // content host at all.
        var content = Directory.CreateTempSubdirectory("fbx-content").FullName;
        Directory.CreateDirectory(Path.Combine(content, "repo/main/Promotion"));
        File.WriteAllText(Path.Combine(content, "repo/main/Promotion/ads_promotion.json"), "{\"app\":[]}");
        foreach (var dir in new[] { content, null })
        {
            using var app = Paired(dir);
            app.WaitForEvent("ads: load");
            // Gives a late promotion time to appear before its absence is checked.
            app.Do("wait 500");
            Assert.DoesNotContain("suppressbannerpub", app.Screen);
            Assert.DoesNotContain(Host.Events, e => e.StartsWith("glide: "));
        }
    }

    [Fact]
    public void Filled_ad_shows_the_banner_whose_stop_button_opens_the_subscription_screen()
    {
        // Filling the ad makes the load succeed, so the banner with its stop button shows in place
        // of the promotion.
        using var app = Paired(before: () => AdStandIn.Fill = true);
        app.WaitFor("bannerButtonClose");
        app.Do("tap buttonStopAds");
        app.WaitFor(Offer);
        app.Do("tap subscriptionButtonDismiss");
        Assert.StartsWith("== MainActivity ==", app.Screen);
    }

    [Fact]
    public void Banner_shows_only_with_focus_and_the_call_after_a_shown_one_only_counts()
    {
        using var app = Paired(before: () => AdStandIn.Fill = true);
        app.WaitFor("buttonStopAds");
        app.Do("tap bannerButtonClose");
        Assert.DoesNotContain("buttonStopAds", app.Screen);
        // Closing a shown banner makes the next resume only count, so Loads stays at 1.
        Return(app);
        Assert.Equal(1, AdStandIn.Loads);

        Return(app, "button_card");   // the settings sheet stays over the remote
        Assert.Equal(2, AdStandIn.Loads);
        app.Do("back");
        // The load happened while the sheet covered the remote, and going back does not show the
        // banner; only the next full Return loads a third time and shows it.
        Assert.DoesNotContain("buttonStopAds", app.Screen);

        Return(app);
        Assert.Equal(3, AdStandIn.Loads);
        app.WaitFor("buttonStopAds");
    }
}
