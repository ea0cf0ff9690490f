/*
 * Defines analytics events as records and reports each one by writing the record's text to the
 * info log.
 */
using com.beltelor.LORVARELLib.Logger;

namespace com.beltelor.LORVARELGame.Analytics {
  public abstract record AnalyticsEvent;

  public record AE_TLPIAB_Subscription(string purchaseSku) : AnalyticsEvent;

  public class LORVARELAnalytics {
    public void report(AnalyticsEvent e) => Log.d.info($"Analytics: {e}");
  }
}
