/*
 * Wraps a Java-side banner, created with its position, preload flag and listener, and reports
 * whether it has loaded.
 */
using com.beltelor.LORVARELLib.Android;
using com.beltelor.LORVARELLib.Android.Ads;
using UnityEngine;
using Object = System.Object;

namespace com.beltelor.LORVARELGame.AdNetworks {
internal class InLocoMediaBanner : StandardBanner {
  public InLocoMediaBanner(bool isTopBanner, bool preloadBanner, InLocoMediaBannerListener listener) :
    base(Droid.jo(
      "com.beltelor.inlocomedia_unity_adapter.Banner",
      new Object[] {isTopBanner, preloadBanner, listener}
    )) {}

  /// <summary>
  /// Returns false while no Java object is held; otherwise asks it.
  /// </summary>
  public bool isLoaded => java != null && Droid.c<bool>(java, "isLoaded");
}
}
