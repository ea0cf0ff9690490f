// Replacement of the game library's Android bridge (com.beltelor.LORVARELLib.Android), over the UnityEngine stand-in.
using System.Collections.Concurrent;
using System.Collections.Immutable;
using UnityEngine;

namespace com.beltelor.LORVARELLib.Android {
  public static class Droid {
    public static AndroidJavaObject jo(string className, params object[] args) => new(className, args);
    public static A c<A>(AndroidJavaObject java, string method, params object[] args) => java.Call<A>(method, args);
  }

  /// <summary>Device stand-in: runOnUI queues the action for the UI thread, which the host runs with runQueued().</summary>
  public static class AndroidActivity {
    static readonly ConcurrentQueue<Action> uiQueue = new();
    public static void runOnUI(Action action) => uiQueue.Enqueue(action);
    public static void runQueued() { while (uiQueue.TryDequeue(out var action)) action(); }
  }
}

namespace com.beltelor.LORVARELLib.Android.Ads {
  public class StandardBanner(AndroidJavaObject java) {
    protected readonly AndroidJavaObject java = java;
  }

  public class BaseAdListener(string javaInterface) : AndroidJavaProxy(javaInterface) {
    protected void invoke(Func<Action> evt) => evt()?.Invoke();
    protected void invoke<A>(Func<Action<A>> evt, A arg) => evt()?.Invoke(arg);
  }
}

namespace com.beltelor.LORVARELLib.Android.Bindings.android.accounts {
  public record Account(string name);

  /// <summary>Device stand-in: the Google accounts are those the host sets.</summary>
  public static class AccountManager {
    public static ImmutableArray<Account> googleAccounts = [];
    public static ImmutableArray<Account> getGoogleAccounts() => googleAccounts;
  }
}
