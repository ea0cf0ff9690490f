/*
 * Picks once, in the static constructor, whether a subscription handler factory exists for this
 * build, and exposes it as an Option that callers must check before building a handler.
 */
using System.Collections.Generic;
using com.beltelor.LORVARELGame.Purchases;
using com.beltelor.LORVARELGame.Purchases.IAP;
using com.beltelor.LORVARELGame.tlpiab.subscriptions.android;
using com.beltelor.LORVARELGame.Analytics;
using com.beltelor.LORVARELLib.Extensions;
using com.beltelor.LORVARELLib.Functional;
using UnityEngine;

namespace com.beltelor.LORVARELGame.tlpiab.subscriptions {
    public static class SubscriptionHandler {
        public delegate ISubscriptionHandler Factory(
            IAPStateProvider iab, string uniqueId, ICollection<SubscriptionIAP> iaps,
            LORVARELAnalytics analytics
        );

        public static readonly Option<Factory> factory;

        static SubscriptionHandler() {
            // Both conditions must hold: running on Android and
            // GeneratedBuildInfo.iapStore.exists(Store.FirstParty) being true; otherwise factory
            // stays None, so other platforms and stores get no handler.
            factory = Application.platform == RuntimePlatform.Android && GeneratedBuildInfo.iapStore.exists(Store.FirstParty)
                ? new Factory(SubscriptionHandlerAndroid.a).some()
                : Option<Factory>.None;
        }
    }
}
