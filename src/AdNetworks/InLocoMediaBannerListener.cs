/*
 * Forwards Android ad view callbacks to C# events: the base gets a Java listener interface name,
 * and each callback hands its event, plus the error text for errors, to the inherited invoke.
 */
using JetBrains.Annotations;
using com.beltelor.LORVARELLib.Android.Ads;
using UnityEngine;

namespace com.beltelor.LORVARELGame.AdNetworks {
    class InLocoMediaBannerListener : BaseAdListener {
        public event System.Action adReady;
        public event System.Action<string> adError;
        public event System.Action adLeftApplication;

        public InLocoMediaBannerListener() : 
            base("com.beltelor.inlocomedia_unity_adapter.AdViewListenerInterface") {}

        [UsedImplicitly]
        void onAdViewReady(AndroidJavaObject adView) => invoke(() => adReady);
        [UsedImplicitly]
        void onAdLeftApplication(AndroidJavaObject adView) => invoke(() => adLeftApplication);
        [UsedImplicitly]
        void onAdError(AndroidJavaObject adView, string error) => invoke(() => adError, error);
    }
}
