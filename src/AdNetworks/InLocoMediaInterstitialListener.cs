/*
 * Relays the interstitial adapter's two callbacks as the C# events adReady and adError. Each
 * callback hands the base's invoke a lambda that reads the event, so the handlers attached at the
 * moment of the call are the ones used.
 */
using JetBrains.Annotations;
using com.beltelor.LORVARELLib.Android.Ads;
using UnityEngine;

namespace com.beltelor.LORVARELGame.AdNetworks {
    class InLocoMediaInterstitialListener : BaseAdListener {
        public event System.Action adReady;
        public event System.Action<string> adError;

        public InLocoMediaInterstitialListener() :
            base("com.beltelor.inlocomedia_unity_adapter.InterstitialListenerInterface") {}

        /// <summary>
        /// Invoked by name rather than from C#, like the banner's listener.
        /// </summary>
        [UsedImplicitly]
        void onAdReady(AndroidJavaObject ad) => invoke(() => adReady);
        /// <summary>
        /// The ad object is dropped; only the error string reaches the handlers.
        /// </summary>
        [UsedImplicitly]
        void onAdError(AndroidJavaObject ad, string error) => invoke(() => adError, error);
    }
}
