using com.beltelor.LORVARELLib.Android;
using UnityEngine;

namespace com.beltelor.LORVARELGame.AdNetworks {
internal class InLocoMediaInterstitial {
  volatile AndroidJavaObject interstitialAd;
  public readonly InLocoMediaInterstitialListener listener;
  public bool ready { get; private set; }
  public bool failed { get; private set; }

  public InLocoMediaInterstitial(InLocoMediaInterstitialListener listener) {
    this.listener = listener;
    listener.adReady += () => ready = true;
    // Failure does not clear ready.
    listener.adError += ((string err) => failed = true);
    AndroidActivity.runOnUI(loadInterstitial);
  }

  void loadInterstitial() {
    var ajo = Droid.jo(
      "com.beltelor.inlocomedia_unity_adapter.Interstitial", listener
    );
    // Assigned before loadAd, as adReady may fire before loadAd returns.
    this.interstitialAd = ajo;
    ajo.Call("loadAd");
  }

  public bool show() {
    var isReady = ready;
    // Only reachable once adReady has fired, which is after the UI-thread load assigned the field.
    if (isReady) interstitialAd.Call("show");
    return isReady;
  }
}
}
