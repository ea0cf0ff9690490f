/*
 * Holds this build's constants: the bundle identifier and the purchase store, an Option set here
 * to FirstParty.
 */
using com.beltelor.LORVARELGame.Purchases.IAP;
using com.beltelor.LORVARELLib.Functional;

namespace com.beltelor.LORVARELGame.Purchases.IAP {
  public enum Store { FirstParty }
}

namespace com.beltelor.LORVARELGame {
  public static class GeneratedBuildInfo {
    public const string bundleIdentifier = "com.beltelor.lorvarel";
    /// <summary>The store configured for this build.</summary>
    public static readonly Option<Store> iapStore = Store.FirstParty.some();
  }
}
