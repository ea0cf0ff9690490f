// The start: plays the engine's and the device's part, then sets the game's classes going.
// Usage: dotnet run --project example -- [google account email ...]
using System.Collections.Immutable;
using com.beltelor.LORVARELGame.AdNetworks;
using com.beltelor.LORVARELGame.Analytics;
using com.beltelor.LORVARELGame.Purchases;
using com.beltelor.LORVARELGame.tlpiab.subscriptions;
using com.beltelor.LORVARELLib.Android;
using com.beltelor.LORVARELLib.Android.Bindings.android.accounts;
using com.beltelor.LORVARELLib.Components.DebugConsole;
using Stubs;
using UnityEngine;

Application.platform = RuntimePlatform.Android;
// CreateDirectory also returns a folder that already exists, so files from an earlier run are
// found again.
Application.persistentDataPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lorvarel-data")).FullName;
// One account per command-line argument; with none, the account list is empty.
AccountManager.googleAccounts = args.Select(email => new Account(email)).ToImmutableArray();
// Makes the local server and sends every UnityWebRequest to it; nothing is granted on it here, so
// its answers hold no subscription date.
Environment.SetEnvironmentVariable("UNITY_WEB_REQUEST_ORIGIN", new SubscriptionsServer().origin);

foreach (var factory in SubscriptionHandler.factory) {
  var handler = factory(new IAPStateProvider(), "lorvarel", [new SubscriptionIAP("lorvarel.monthly")], new LORVARELAnalytics());
  // Blocks until the check finishes; a failed task makes Result throw an AggregateException.
  var subscribed = handler.checkIfSubscribed().task.Result;
  Console.WriteLine($"checkIfSubscribed: {subscribed}, state: {handler.state.value}, isSubscribed: {handler.isSubscribed}, contactingServer: {handler.contactingServer.value}");
}

// show() clears the command table and lets the game register anew, so commands is only filled
// after it.
DConsole.instance.show();
foreach (var (name, run) in DConsole.instance.commands) Console.WriteLine($"debug console {name}: {run()}");

var bannerListener = new InLocoMediaBannerListener();
bannerListener.adReady += () => Console.WriteLine("banner: adReady");
bannerListener.adError += error => Console.WriteLine($"banner: adError {error}");
bannerListener.adLeftApplication += () => Console.WriteLine("banner: adLeftApplication");
var banner = new InLocoMediaBanner(true, true, bannerListener);
Console.WriteLine($"banner isLoaded: {banner.isLoaded}");

// No handler is added to this listener, so its events reach nobody.
var interstitial = new InLocoMediaInterstitial(new InLocoMediaInterstitialListener());
Console.WriteLine($"interstitial before the UI thread ran: ready {interstitial.ready}, show() {interstitial.show()}");
// Runs the queued UI actions on this thread, including any that are queued while the queue drains.
AndroidActivity.runQueued();
Console.WriteLine($"interstitial: ready {interstitial.ready}, failed {interstitial.failed}, show() {interstitial.show()}");
