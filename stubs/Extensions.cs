// Replacement of the game library's extension methods (Collection, Extensions, Filesystem).
using System.Collections.Immutable;
using com.beltelor.LORVARELLib.Functional;

namespace com.beltelor.LORVARELLib.Collection {
  public static class CollectionExts {
    public static ImmutableArray<B> map<A, B>(this ImmutableArray<A> arr, Func<A, B> f) => arr.Select(f).ToImmutableArray();
    public static Option<NonEmpty<ImmutableArray<A>>> toNonEmpty<A>(this ImmutableArray<A> arr) =>
      arr.IsDefaultOrEmpty ? default : new NonEmpty<ImmutableArray<A>>(arr).some();
    public static bool nonEmpty<A>(this IEnumerable<A> e) => e.Any();
    public static string mkStringEnum<A>(this IEnumerable<A> e, string separator, string start, string end) =>
      start + string.Join(separator, e) + end;
  }
}

namespace com.beltelor.LORVARELLib.Extensions {
  public static class Exts {
    public static Option<A> opt<A>(this bool condition, Func<A> f) => condition ? f().some() : default;
    public static DateTime fromUnixTimestampInMilliseconds(this long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
  }
}

namespace com.beltelor.LORVARELLib.Filesystem {
  public readonly record struct PathStr(string path) {
    public override string ToString() => path;
  }
}
