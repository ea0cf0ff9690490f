/*
 * Tracks Android subscription status by collecting a purchase token for each subscription product
 * and sending the tokens, together with the device's Google account names, to a server validator.
 * The factory reads a saved shared-data file to decide whether a subscription counts as active
 * while offline, then builds the handler. The constructor builds a reactive chain in which each
 * product's purchase state yields a token, either from purchase details or read back from its
 * token file, and all tokens are gathered into one array. Every change to that array triggers
 * validation, whose result updates the base state, reports analytics and decides whether token
 * files are deleted or kept. State changes write the account list and date back to the shared-data
 * file.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using com.beltelor.LORVARELGame.Analytics;
using com.beltelor.LORVARELGame.Purchases;
using com.beltelor.LORVARELLib.Android.Bindings.android.accounts;
using com.beltelor.LORVARELLib.Collection;
using com.beltelor.LORVARELLib.Components.DebugConsole;
using com.beltelor.LORVARELLib.dispose;
using com.beltelor.LORVARELLib.Extensions;
using com.beltelor.LORVARELLib.Filesystem;
using com.beltelor.LORVARELLib.Functional;
using com.beltelor.LORVARELLib.Logger;
using com.beltelor.LORVARELLib.Reactive;
using JetBrains.Annotations;
using com.beltelor.LORVARELLib.Concurrent;

namespace com.beltelor.LORVARELGame.tlpiab.subscriptions.android {
  class SubscriptionHandlerAndroid : SubscriptionHandlerBase {
    /// <summary>
    /// Offline activity is true only when accounts and saved data both exist, the data contains any
    /// of the accounts' emails and its expiration date is later than local now; with no Google
    /// accounts it is false.
    /// </summary>
    public static ISubscriptionHandler a(
      IAPStateProvider iab, string uniqueId,
      ICollection<SubscriptionIAP> iaps,
      LORVARELAnalytics analytics
    ) {
      var dataFilePath = AndroidSubscriptionPaths.subscriptionDataPath(uniqueId);
      var sharedSubscriptionDataOpt =
        ServerSubscriptionValidator.AndroidSharedSubscriptionData.readData(dataFilePath);
      var subscriptionActiveWhileOffine =
        accountsOpt.zip(sharedSubscriptionDataOpt).exists(t => {
          var accounts = t._1;
          var data = t._2;
          return data.containsAnyEmail(accounts) && data.expirationDate > DateTime.Now;
        });
      
      return new SubscriptionHandlerAndroid(
        iab, uniqueId, iaps, analytics,
        subscriptionActiveWhileOffine, dataFilePath
      );
    }
    
    // Set to true while we are contacting server.
    // Will not be true immediately, check `SubscriptionHandler.state` for immediate state.
    private readonly IRxRef<bool> _contactingServer = new RxRef<bool>(false, null);
    /// <summary>
    /// Read-only view of the flag, set and cleared by checkSubscription.
    /// </summary>
    public override IRxVal<bool> contactingServer => _contactingServer;
    
    private readonly LORVARELAnalytics analytics;

    readonly DisposableTracker tracker = new DisposableTracker();
    
    readonly IRxVal<Tpl<ServerSubscriptionValidator.AndroidSubscriptionToken, PathStr>[]> allSubscriptionsAndroidTokens;

    /// <summary>
    /// Read once per type initialization; None when the device reports no Google accounts, which
    /// disables both server checks and shared-data saving.
    /// </summary>
    static readonly Option<NonEmpty<ImmutableArray<string>>> accountsOpt =
      AccountManager.getGoogleAccounts().map(a => a.name).toNonEmpty();
    
    SubscriptionHandlerAndroid(
      IAPStateProvider iab, string uniqueId,
      ICollection<SubscriptionIAP> iaps,
      LORVARELAnalytics analytics, bool subscriptionActiveWhileOffine,
      PathStr dataFilePath
    ) : base(iab, uniqueId, iaps, subscriptionActiveWhileOffine) {
      this.analytics = analytics;
      // Each product paired with its token file path, shared by the debug console commands and the
      // token chain below.
      var iapsWithPaths = iaps.Select(iap => F.t(iap, AndroidSubscriptionPaths.tokenFilePath(iap))).ToArray();
      
      // Store info about account used for purchase.
      foreach (var accounts in accountsOpt)
        state.subscribe(tracker, _state => {
          // Saves a shared-data record for each value the state yields, so the next factory call
          // can judge offline activity from the latest accounts and date.
          foreach (var info in _state.s.cValue)
            ServerSubscriptionValidator.AndroidSharedSubscriptionData
              .a(accounts, info.date)
              .saveData(dataFilePath);
        });

      // Each time the console opens, registers a read-token and a delete-token command for every
      // product.
      DConsole.instance.onShow += dc => {
        var registrar = dc.registrarFor(nameof(SubscriptionHandlerAndroid));
        foreach (var tup in iapsWithPaths) {
          var iap = tup._1;
          var tokenFilePath = tup._2;
          registrar.register($"{iap.uniqueId} {nameof(ServerSubscriptionValidator.AndroidSubscriptionToken.readToken)}",
            () => ServerSubscriptionValidator.AndroidSubscriptionToken.readToken(tokenFilePath)
          );
          registrar.register($"{iap.uniqueId} {nameof(ServerSubscriptionValidator.AndroidSubscriptionToken.deleteToken)}",
            () => ServerSubscriptionValidator.AndroidSubscriptionToken.deleteToken(tokenFilePath)
          );
        }
      };

      // When purchase state holds no details, the token saved in the file is used; otherwise a
      // token is built from the bundle id, sku and purchase token. Products without a token are
      // dropped by flatten, so with three products where one is purchased, one has a saved file
      // and one has neither, the array holds two pairs.
      allSubscriptionsAndroidTokens = iapsWithPaths
        .Select(t => { var iap = t._1; var tokenFilePath = t._2; return
          RxValOps.map(
            RxValOps.flatMap(
              iab.getState(iap).isPurchased,
              purchaseDetailsOpt => purchaseDetailsOpt.fold(
                () => RxVal.a(ServerSubscriptionValidator.AndroidSubscriptionToken.readToken(tokenFilePath)),
                f => f.map(d => new ServerSubscriptionValidator.AndroidSubscriptionToken(
                  GeneratedBuildInfo.bundleIdentifier, d.sku, d.token
                )).toRxVal()
              )
            ),
            tokenOpt => tokenOpt.map(token => F.t(token, tokenFilePath))
          );
        })
        .traverse(opts => opts.flatten().ToArray());
        
      // The returned future is discarded here; only its side effects on state and token files
      // matter.
      allSubscriptionsAndroidTokens.subscribe(
        tracker, tokens => { validateTokens(analytics, tokens); }
      );
    }
    
    /// <summary>
    /// With no accounts it returns Some(false) without contacting the server.
    /// </summary>
    Future<Option<bool>> validateTokens(
      LORVARELAnalytics analytics, ICollection<Tpl<ServerSubscriptionValidator.AndroidSubscriptionToken, PathStr>> tokens
    ) {
      if (Log.d.isDebug())
        Log.d.debug("Subscription purchase data: " + 
          tokens.mkStringEnum(", ", "[", "]")
        );
      
      if (tokens.nonEmpty() && accountsOpt.isNone)
        Log.d.error($"No google accounts found after purchasing subscription!");
      
      foreach (var accounts in accountsOpt) {
        
        var subscriptionStateF = checkSubscription(accounts, tokens.Select(_ => _._1).ToArray(), analytics);
        // After a server contact the state is updated and every token file deleted; otherwise each
        // token is saved to its file, so the file fallback in the token chain can supply it later.
        subscriptionStateF.onComplete(newState => {
          var contactedWithServer = newState.contactedWithServer;
          if (contactedWithServer) updateState(newState);
          foreach (var tokenTpl in tokens) {
            var subscriptionToken = tokenTpl._1;
            var tokenFile = tokenTpl._2;
            if (contactedWithServer) ServerSubscriptionValidator.AndroidSubscriptionToken.deleteToken(tokenFile);
            else                     subscriptionToken.saveToken(tokenFile);
          }
        });
        
        // Maps noInfo to None, notSubscribed to Some(false) and a date to Some of its validity.
        return subscriptionStateF.map(newState => newState.s.fold(
          noInfo => F.none<bool>(),
          notSubscribed => false.some(),
          hasDate => hasDate.valid.some()
        ));
      }
      
      return Future.successful(false.some());
    }
    
    /// <summary>
    /// Validates the token array as it stands at the moment of the call.
    /// </summary>
    public override Future<Option<bool>> checkIfSubscribed() =>
      validateTokens(analytics, allSubscriptionsAndroidTokens.value);

    Future<State> checkSubscription(
      NonEmpty<ImmutableArray<string>> accounts, ICollection<ServerSubscriptionValidator.AndroidSubscriptionToken> subscriptionTokens,
      LORVARELAnalytics analytics
    ) {
      if (Log.d.isDebug())
        Log.d.debug(
          $"Checking subscription for "
          + $"{nameof(accounts)}: [{accounts.a.mkStringEnum(", ", "[", "]")}], "
          + $"{nameof(subscriptionTokens)}: {subscriptionTokens.mkStringEnum(", ", "[", "]")}"
        );

      // Raised before the request and lowered in the result mapping below.
      _contactingServer.value = true;
      
      var resultF = ServerSubscriptionValidator.validateSubscription(accounts, subscriptionTokens);
      resultF.onComplete(result => {
        if (Log.d.isDebug()) Log.d.debug($"Checking subscription result: {result}");
        // Runs only for a successful response that carries a subscription state; each newly
        // purchased sku yields one analytics event.
        foreach (var validSubscription in result.rightValue.flatMap(_ => _.state)) {
          var purchasedSkus = validSubscription.purchaseSkusThatAreNew;
          
          if (purchasedSkus.Length > 1 && Log.d.isWarn()) Log.d.warn(new LogEntry(
            "More than one subscription token purchased at a time!", 
            ImmutableArray<Tpl<string, string>>.Empty,
            ImmutableArray.Create(
              F.t("accounts", accounts.a.mkStringEnum(", ", "[", "]")),
              F.t("known-skus", subscriptionTokens.Select(_ => _.purchaseSku).mkStringEnum(", ", "[", "]")),
              F.t("purchased-skus", purchasedSkus.mkStringEnum(", ", "[", "]"))
            )
          ));
            
          foreach (var purchaseSku in purchasedSkus)
            analytics.report(new AE_TLPIAB_Subscription(purchaseSku));
        }
      });
      
      return resultF.map(result => {
        // Both the error and response branches pass through here, so the flag is lowered once a
        // result arrives.
        _contactingServer.value = false;
        return result.fold(
          err => {
            Log.d.error(err.withMessage(s => $"Connection error while validating subscription: {s}"));
            // A connection error gives noInfo, which validateTokens treats as no server contact
            // and so keeps the tokens saved.
            return State.noInfo;
          },
          response => response.state.fold(
            State.notSubscribed,
            state => State.hasDate(state.until)
          )
        );
      });
    }
  }
}
