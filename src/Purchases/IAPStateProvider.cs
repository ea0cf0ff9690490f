using System.Collections.Concurrent;
using com.beltelor.LORVARELLib.Concurrent;
using com.beltelor.LORVARELLib.Functional;
using com.beltelor.LORVARELLib.Reactive;

namespace com.beltelor.LORVARELGame.Purchases {
  public record SubscriptionIAP(string uniqueId);

  public record PurchaseDetails(string sku, string token);

  public class IAPState {
    readonly IRxRef<Option<Future<PurchaseDetails>>> _isPurchased = new RxRef<Option<Future<PurchaseDetails>>>(default);
    /// <summary>None until the store reports a purchase.</summary>
    public IRxVal<Option<Future<PurchaseDetails>>> isPurchased => _isPurchased;
    /// <summary>Called when the store reports a purchase; the store is not part of this project.</summary>
    public void purchased(Future<PurchaseDetails> details) => _isPurchased.value = details.some();
  }

  public class IAPStateProvider {
    readonly ConcurrentDictionary<SubscriptionIAP, IAPState> states = new();
    public IAPState getState(SubscriptionIAP iap) => states.GetOrAdd(iap, _ => new IAPState());
  }
}
