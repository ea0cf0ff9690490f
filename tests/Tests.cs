/*
 * Tests for the ad listener wrappers, for saving and reading subscription tokens and shared
 * subscription data, and for the subscription server check and the Android handler, all run
 * against stubs. The stubs stand in for the engine, the device accounts, the web origin and the
 * console. Parallel runs are turned off because these stubs are static and shared: the web origin
 * lives in an environment variable, and the console output is swapped during a test.
 */
using System.Collections.Immutable;
using System.Collections.Specialized;
using com.beltelor.LORVARELGame;
using com.beltelor.LORVARELGame.AdNetworks;
using com.beltelor.LORVARELGame.Analytics;
using com.beltelor.LORVARELGame.Purchases;
using com.beltelor.LORVARELGame.tlpiab.subscriptions;
using com.beltelor.LORVARELGame.tlpiab.subscriptions.android;
using com.beltelor.LORVARELLib.Android;
using com.beltelor.LORVARELLib.Android.Bindings.android.accounts;
using com.beltelor.LORVARELLib.Components.DebugConsole;
using com.beltelor.LORVARELLib.Concurrent;
using com.beltelor.LORVARELLib.Filesystem;
using com.beltelor.LORVARELLib.Functional;
using com.beltelor.LORVARELLib.Logger;
using Stubs;
using UnityEngine;
using Xunit;
using static com.beltelor.LORVARELGame.tlpiab.subscriptions.ServerSubscriptionValidator;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AdTests {
  [Fact]
  public void bannerHearsTheAdapterByMethodName() {
    var listener = new InLocoMediaBannerListener();
    var events = new List<string>();
    listener.adReady += () => events.Add("ready");
    listener.adError += error => events.Add($"error {error}");
    listener.adLeftApplication += () => events.Add("left");
    // A banner built with both flags true is loaded and raises adReady at once, which is why
    // "ready" comes first in the expected events without any Invoke.
    Assert.True(new InLocoMediaBanner(true, true, listener).isLoaded);
    // The listener dispatches by method name; the first argument is null and the second is the
    // error text, which reaches adError unchanged.
    listener.Invoke("onAdError", [null, "no fill"]);
    listener.Invoke("onAdLeftApplication", [null]);
    Assert.Equal(["ready", "error no fill", "left"], events);
    Assert.False(new InLocoMediaBanner(true, false, new InLocoMediaBannerListener()).isLoaded);
  }

  [Fact]
  public void interstitialShowsOnlyWhenReady() {
    var listener = new InLocoMediaInterstitialListener();
    var interstitial = new InLocoMediaInterstitial(listener);
    // show is false until the queued activity work runs, and true once it has.
    Assert.False(interstitial.show());
    AndroidActivity.runQueued();
    Assert.True(interstitial.show());
    listener.Invoke("onAdError", [null, "expired"]);
    // An error that arrives after loading sets failed but leaves ready set.
    Assert.True(interstitial.failed && interstitial.ready);
  }
}

public class StorageTests {
  [Fact]
  public void tokenIsSavedReadAndDeleted() {
    // GetTempFileName creates an empty file, so the path exists before the token is written.
    var path = new PathStr(Path.GetTempFileName());
    var token = new AndroidSubscriptionToken("app", "monthly", "token-1");
    token.saveToken(path);
    Assert.Equal(token.some(), AndroidSubscriptionToken.readToken(path));
    AndroidSubscriptionToken.deleteToken(path);
    Assert.False(File.Exists(path.path));
    // Text that does not parse as a token reads as none, and reading it also deletes the file.
    File.WriteAllText(path.path, "not a token");
    Assert.True(AndroidSubscriptionToken.readToken(path).isNone);
    Assert.False(File.Exists(path.path));
  }

  [Fact]
  public void sharedDataRoundTripsAndRefusesAlteredBytes() {
    var path = new PathStr(Path.GetTempFileName());
    var expiry = new DateTime(2027, 1, 2, 3, 4, 5);
    AndroidSharedSubscriptionData.a(["a@example.com", "b@example.com"], expiry).saveData(path);
    var read = AndroidSharedSubscriptionData.readData(path);
    Assert.True(read.exists(d => d.expirationDate == expiry && d.containsAnyEmail(["c@example.com", "b@example.com"])));
    Assert.False(read.exists(d => d.containsAnyEmail(["c@example.com"])));
    var bytes = File.ReadAllBytes(path.path);
    // The last byte becomes 'b' if it was 'a', and 'a' otherwise, so it always changes and the
    // integrity check must fail.
    bytes[^1] = (byte) (bytes[^1] == 'a' ? 'b' : 'a');
    File.WriteAllBytes(path.path, bytes);
    Assert.True(AndroidSharedSubscriptionData.readData(path).isNone);
  }
}

/// <summary>Plays the engine's and the device's part, once, before a test touches the game's static state.</summary>
public class SubscriptionTests {
  /// <summary>
  /// Port 1 on loopback has no listener, so requests to it are refused rather than answered.
  /// </summary>
  const string email = "player@example.com", closedOrigin = "http://127.0.0.1:1/";
  static readonly SubscriptionsServer server;

  static SubscriptionTests() {
    Application.platform = RuntimePlatform.Android;
    Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
    AccountManager.googleAccounts = [new Account(email)];
    server = new SubscriptionsServer();
  }

  /// <summary>
  /// xUnit builds a new instance for each test, so every test starts pointed at the shared server
  /// even if an earlier test repointed it.
  /// </summary>
  public SubscriptionTests() => pointAt(server.origin);

  static void pointAt(string origin) => Environment.SetEnvironmentVariable("UNITY_WEB_REQUEST_ORIGIN", origin);

  /// <summary>
  /// Blocks on the task's Result, so each call finishes its request before returning.
  /// </summary>
  static Either<LogEntry, CheckResponse> check(params AndroidSubscriptionToken[] tokens) =>
    validateSubscription(new NonEmpty<ImmutableArray<string>>([email]), tokens).task.Result;

  static ISubscriptionHandler handler(string uniqueId, SubscriptionIAP iap, string purchaseToken = null) {
    var iab = new IAPStateProvider();
    // With a purchase token, the IAP state is marked purchased through an already completed
    // future.
    if (purchaseToken != null) iab.getState(iap).purchased(Future.successful(new PurchaseDetails(iap.uniqueId, purchaseToken)));
    // The factory is optional; when it is absent this returns null.
    return SubscriptionHandler.factory.fold(() => null, make => make(iab, uniqueId, [iap], new LORVARELAnalytics()));
  }

  /// <summary>
  /// Polls for up to 5000 ms and fails the test if the condition never holds.
  /// </summary>
  static void eventually(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 5000));

  class FixedAnswerServer(string body) : SubscriptionsServer {
    protected override string answer(NameValueCollection form) => body;
  }

  [Fact]
  public void serverAnswersNotSubscribedOrTheGrantedDate() {
    var until = DateTime.Today.AddDays(30);
    server.grant("sold-1", "yearly", until);
    // An unknown token is still a successful reply, with no state.
    Assert.True(check(new AndroidSubscriptionToken("app", "yearly", "never-sold")).rightValue.exists(r => r.state.isNone));
    Assert.True(check(new AndroidSubscriptionToken("app", "yearly", "sold-1")).rightValue.flatMap(r => r.state)
      .exists(s => s.until == until && s.purchaseSkusThatAreNew.SequenceEqual(["yearly"])));
  }

  [Theory]
  [InlineData("<html>not json</html>")]
  [InlineData("{\"status\":\"ok\"}")]
  [InlineData(null)]
  public void unparseableOrNoAnswerIsAnError(string body) {
    // With a null body the origin is closed and the error must mention "refused"; otherwise the
    // error must contain the raw body.
    pointAt(body == null ? closedOrigin : new FixedAnswerServer(body).origin);
    Assert.True(check().fold(e => e.ToString().Contains(body ?? "refused"), _ => false));
  }

  [Fact]
  public void factoryMakesTheAndroidHandler() =>
    Assert.IsType<SubscriptionHandlerAndroid>(handler("factory-game", new SubscriptionIAP("factory")));

  [Fact]
  public async Task purchaseIsCheckedWithTheServer() {
    var iap = new SubscriptionIAP("online");
    var until = DateTime.Today.AddDays(30);
    server.grant("online-token", "online", until);
    var tokenFile = AndroidSubscriptionPaths.tokenFilePath(iap);
    // A stale token is saved beforehand; after a successful check, the file is expected to be
    // gone.
    new AndroidSubscriptionToken("app", "online", "stale-token").saveToken(tokenFile);
    // Console output is captured so the analytics event text can be searched.
    var (log, stdout) = (new StringWriter(), Console.Out);
    Console.SetOut(log);
    try {
      var subscriptions = handler("online-game", iap, "online-token");
      var asked = new List<bool>();
      // Records every value of contactingServer so that the true phase can be checked afterwards.
      subscriptions.contactingServer.subscribe(null, asked.Add);
      Assert.Equal(true.some(), await subscriptions.checkIfSubscribed().task);
      Assert.Equal(State.hasDate(until), subscriptions.state.value);
      Assert.Contains(true, asked);
      // The flag reset and the token deletion finish after the check's task completes, so they are
      // polled.
      eventually(() => !subscriptions.contactingServer.value && !File.Exists(tokenFile.path));
      eventually(() => AndroidSharedSubscriptionData.readData(AndroidSubscriptionPaths.subscriptionDataPath("online-game"))
        .exists(d => d.containsAnyEmail([email]) && d.expirationDate == until));
      eventually(() => { lock (Console.Out) return log.ToString().Contains("AE_TLPIAB_Subscription { purchaseSku = online }"); });
    }
    finally { Console.SetOut(stdout); }
  }

  [Fact]
  public async Task offlineKeepsTheTokenAndTheSharedData() {
    var iap = new SubscriptionIAP("offline");
    // Shared data for this game lists the device email, while the other game's data lists only a
    // foreign email.
    AndroidSharedSubscriptionData.a([email], DateTime.Now.AddDays(1)).saveData(AndroidSubscriptionPaths.subscriptionDataPath("shared-game"));
    AndroidSharedSubscriptionData.a(["other@example.com"], DateTime.Now.AddDays(1)).saveData(AndroidSubscriptionPaths.subscriptionDataPath("other-game"));
    pointAt(closedOrigin);
    var subscriptions = handler("shared-game", iap, "offline-token");
    // With the server refused, the check yields none and the state stays noInfo, yet isSubscribed
    // is true from the matching shared data.
    Assert.Equal(F.none<bool>(), await subscriptions.checkIfSubscribed().task);
    Assert.Equal(State.noInfo, subscriptions.state.value);
    Assert.True(subscriptions.isSubscribed);
    Assert.False(handler("other-game", new SubscriptionIAP("other")).isSubscribed);
    DConsole.instance.show();
    // Debug console commands are keyed by handler type and IAP id; the token is saved with the
    // build's bundle identifier, and saving is asynchronous.
    var readToken = DConsole.instance.commands["SubscriptionHandlerAndroid/offline readToken"];
    eventually(() => readToken().Equals(new AndroidSubscriptionToken(GeneratedBuildInfo.bundleIdentifier, "offline", "offline-token").some()));
    DConsole.instance.commands["SubscriptionHandlerAndroid/offline deleteToken"]();
    Assert.True(AndroidSubscriptionToken.readToken(AndroidSubscriptionPaths.tokenFilePath(iap)).isNone);
  }
}
