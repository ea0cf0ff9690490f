/*
 * Describes what is known of a subscription and holds it for handlers. State is one of NoInfo,
 * NotSubscribed or a paid-until date; subclasses set it through updateState, observers read or
 * subscribe to state, and isSubscribed turns the current case into a yes or no. Subclasses supply
 * the server check and its in-progress flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using com.beltelor.LORVARELGame.Purchases;
using com.beltelor.LORVARELLib.Concurrent;
using com.beltelor.LORVARELLib.Filesystem;
using com.beltelor.LORVARELLib.Functional;
using com.beltelor.LORVARELLib.Reactive;
using UnityEngine;

namespace com.beltelor.LORVARELGame.tlpiab.subscriptions {
  public record State(OneOf<State.NoInfo, State.NotSubscribed, State.HasDate> s) {
    public record NoInfo;
    public record NotSubscribed;
    public record HasDate(DateTime date) {
      /// <summary>
      /// Compared with local time on each read, so a passed date turns invalid without a new state.
      /// </summary>
      public bool valid => date > DateTime.Now;
    }

    public static readonly State noInfo = new(new NoInfo()), notSubscribed = new(new NotSubscribed());
    public static State hasDate(DateTime date) => new(new HasDate(date));
    /// <summary>
    /// Only NoInfo counts as not contacted; NotSubscribed and HasDate both mean the server
    /// answered.
    /// </summary>
    public bool contactedWithServer => !s.isA;
  }

  public interface ISubscriptionHandler {
    IRxVal<State> state { get; }
    bool isSubscribed { get; }
    IRxVal<bool> contactingServer { get; }
    Future<Option<bool>> checkIfSubscribed();
  }

  /// <summary>
  /// subscriptionActiveWhileOffine decides isSubscribed while the state is still NoInfo.
  /// </summary>
  public abstract class SubscriptionHandlerBase(
    IAPStateProvider iab, string uniqueId, ICollection<SubscriptionIAP> iaps, bool subscriptionActiveWhileOffine
  ) : ISubscriptionHandler {
    readonly IRxRef<State> _state = new RxRef<State>(State.noInfo);
    public IRxVal<State> state => _state;
    protected void updateState(State newState) => _state.value = newState;

    /// <summary>A valid date from the server, or, before it answered, the shared data of an account.</summary>
    public bool isSubscribed => state.value.s.fold(_ => subscriptionActiveWhileOffine, _ => false, hasDate => hasDate.valid);

    public abstract IRxVal<bool> contactingServer { get; }
    public abstract Future<Option<bool>> checkIfSubscribed();
  }
}

namespace com.beltelor.LORVARELGame.tlpiab.subscriptions.android {
  static class AndroidSubscriptionPaths {
    public static PathStr subscriptionDataPath(string uniqueId) =>
      new(Path.Combine(Application.persistentDataPath, $"subscription-data-{uniqueId}"));
    /// <summary>
    /// With the example's id lorvarel.monthly, the token file is
    /// subscription-token-lorvarel.monthly under persistentDataPath.
    /// </summary>
    public static PathStr tokenFilePath(SubscriptionIAP iap) =>
      new(Path.Combine(Application.persistentDataPath, $"subscription-token-{iap.uniqueId}"));
  }
}
