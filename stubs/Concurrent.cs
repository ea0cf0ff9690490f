// Replacement of the game library's futures (com.beltelor.LORVARELLib.Concurrent), on System.Threading.Tasks.
using com.beltelor.LORVARELLib.Functional;
using com.beltelor.LORVARELLib.Logger;
using com.beltelor.LORVARELLib.Reactive;
using UnityEngine.Networking;

namespace com.beltelor.LORVARELLib.Concurrent {
  /// <summary>A value that arrives later; callbacks run in the order they were given, on the completing thread.</summary>
  public class Future<A>(Task<A> task) {
    public readonly Task<A> task = task;
    public static Future<A> successful(A a) => new(Task.FromResult(a));
    public Future<B> map<B>(Func<A, B> f) => new(task.ContinueWith(t => f(t.Result), TaskContinuationOptions.ExecuteSynchronously));
    public void onComplete(Action<A> f) => map(a => { f(a); return a; });
    public IRxVal<Option<A>> toRxVal() {
      var rx = new RxRef<Option<A>>(default);
      onComplete(a => rx.value = a.some());
      return rx;
    }
  }

  public static class Future {
    public static Future<A> successful<A>(A a) => Future<A>.successful(a);
  }

  public record WebRequestError(string url, string error) {
    public LogEntry toLogEntry() => new($"Web request to {url} failed: {error}", [], []);
  }

  public static class WebRequestOps {
    public static Future<Either<WebRequestError, UnityWebRequest>> toFuture(this UnityWebRequest request) =>
      new(request.SendWebRequest().ContinueWith(_ =>
        request.error == null ? request : (Either<WebRequestError, UnityWebRequest>) new WebRequestError(request.url, request.error)
      ));
  }
}
