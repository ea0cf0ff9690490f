// Stand-in for the In Loco Media Unity adapter's Java classes; the ad network itself can't be had here.
// They call their listener back by method name, as Java calls an AndroidJavaProxy.
using UnityEngine;

namespace com.beltelor.inlocomedia_unity_adapter {
  public class Banner {
    readonly AndroidJavaProxy listener;
    bool loaded;

    public Banner(bool isTopBanner, bool preloadBanner, AndroidJavaProxy listener) {
      this.listener = listener;
      Console.WriteLine($"In Loco Media banner made at the {(isTopBanner ? "top" : "bottom")}");
      if (preloadBanner) loadAd();
    }

    public void loadAd() {
      loaded = true;
      listener.Invoke("onAdViewReady", [new AndroidJavaObject(this)]);
    }

    public bool isLoaded() => loaded;
  }

  public class Interstitial(AndroidJavaProxy listener) {
    public void loadAd() => listener.Invoke("onAdReady", [new AndroidJavaObject(this)]);
    public void show() => Console.WriteLine("In Loco Media interstitial shown");
  }
}
