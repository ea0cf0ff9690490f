// Replacement of the game library's reactive values (com.beltelor.LORVARELLib.Reactive).
using com.beltelor.LORVARELLib.dispose;

namespace com.beltelor.LORVARELLib.Reactive {
  public interface IRxVal<A> {
    A value { get; }
    /// <summary>Calls <paramref name="f"/> with the value now and on each change.</summary>
    Action subscribe(DisposableTracker tracker, Action<A> f);
  }

  public interface IRxRef<A> : IRxVal<A> {
    new A value { get; set; }
  }

  public class RxRef<A>(A value, IEqualityComparer<A> comparer = null) : IRxRef<A> {
    readonly IEqualityComparer<A> comparer = comparer ?? EqualityComparer<A>.Default;
    event Action<A> changed;
    A current = value;

    public A value {
      get => current;
      set { if (!comparer.Equals(current, value)) { current = value; changed?.Invoke(value); } }
    }

    public Action subscribe(DisposableTracker tracker, Action<A> f) {
      changed += f;
      f(current);
      Action unsubscribe = () => changed -= f;
      tracker?.track(unsubscribe);
      return unsubscribe;
    }
  }

  public static class RxVal {
    public static IRxVal<A> a<A>(A value) => new RxRef<A>(value);
  }

  public static class RxValOps {
    public static IRxVal<B> map<A, B>(IRxVal<A> source, Func<A, B> f) {
      var rx = new RxRef<B>(default);
      source.subscribe(null, a => rx.value = f(a));
      return rx;
    }

    public static IRxVal<B> flatMap<A, B>(IRxVal<A> source, Func<A, IRxVal<B>> f) {
      var rx = new RxRef<B>(default);
      Action unsubscribeInner = null;
      source.subscribe(null, a => {
        unsubscribeInner?.Invoke();
        unsubscribeInner = f(a).subscribe(null, b => rx.value = b);
      });
      return rx;
    }

    public static IRxVal<B> traverse<A, B>(this IEnumerable<IRxVal<A>> sources, Func<A[], B> f) {
      var vals = sources.ToArray();
      var rx = new RxRef<B>(f(vals.Select(v => v.value).ToArray()));
      foreach (var v in vals) v.subscribe(null, _ => rx.value = f(vals.Select(x => x.value).ToArray()));
      return rx;
    }
  }
}

namespace com.beltelor.LORVARELLib.dispose {
  /// <summary>Keeps the subscriptions of its owner.</summary>
  public class DisposableTracker {
    readonly List<Action> subscriptions = [];
    public void track(Action unsubscribe) => subscriptions.Add(unsubscribe);
  }
}
