// Replacement of the game library's functional types (com.beltelor.LORVARELLib.Functional).
using com.beltelor.LORVARELLib.Logger;

namespace com.beltelor.LORVARELLib.Functional {
  public readonly struct Option<A> {
    public static Option<A> None => default;
    readonly bool isSome;
    readonly A value;
    public Option(A value) { isSome = true; this.value = value; }
    public bool isNone => !isSome;
    public Option<B> map<B>(Func<A, B> f) => isSome ? new Option<B>(f(value)) : default;
    public Option<B> flatMap<B>(Func<A, Option<B>> f) => isSome ? f(value) : default;
    public Option<A> filter(Func<A, bool> p) => isSome && p(value) ? this : default;
    public B fold<B>(B ifNone, Func<A, B> f) => isSome ? f(value) : ifNone;
    public B fold<B>(Func<B> ifNone, Func<A, B> f) => isSome ? f(value) : ifNone();
    public bool exists(Func<A, bool> p) => isSome && p(value);
    public bool exists(A a) => exists(v => EqualityComparer<A>.Default.Equals(v, a));
    public Option<Tpl<A, B>> zip<B>(Option<B> o) => isSome && o.isSome ? new Option<Tpl<A, B>>(F.t(value, o.value)) : default;
    public IEnumerator<A> GetEnumerator() { if (isSome) yield return value; }
    public override string ToString() => isSome ? $"Some({value})" : "None";
  }

  public record Tpl<A, B>(A _1, B _2);
  public record Tpl<A, B, C>(A _1, B _2, C _3);

  public readonly struct Either<L, R> {
    readonly bool isRight;
    readonly L left;
    readonly R right;
    Either(bool isRight, L left, R right) { this.isRight = isRight; this.left = left; this.right = right; }
    public static implicit operator Either<L, R>(L left) => new(false, left, default);
    public static implicit operator Either<L, R>(R right) => new(true, default, right);
    public Option<R> rightValue => isRight ? right.some() : default;
    public C fold<C>(Func<L, C> onLeft, Func<R, C> onRight) => isRight ? onRight(right) : onLeft(left);
    public Either<L2, R> mapLeft<L2>(Func<L, L2> f) => isRight ? right : f(left);
    public Either<L, R2> flatMap<R2>(Func<R, Either<L, R2>> f) => isRight ? f(right) : left;
    public override string ToString() => isRight ? $"Right({right})" : $"Left({left})";
  }

  public readonly struct NonEmpty<A>(A a) {
    public readonly A a = a;
    public static implicit operator A(NonEmpty<A> nonEmpty) => nonEmpty.a;
  }

  public readonly struct OneOf<A, B, C> {
    readonly int which;
    readonly A a;
    readonly B b;
    readonly C c;
    OneOf(int which, A a, B b, C c) { this.which = which; this.a = a; this.b = b; this.c = c; }
    public static implicit operator OneOf<A, B, C>(A a) => new(0, a, default, default);
    public static implicit operator OneOf<A, B, C>(B b) => new(1, default, b, default);
    public static implicit operator OneOf<A, B, C>(C c) => new(2, default, default, c);
    public bool isA => which == 0;
    public Option<C> cValue => which == 2 ? c.some() : default;
    public R fold<R>(Func<A, R> onA, Func<B, R> onB, Func<C, R> onC) =>
      which == 0 ? onA(a) : which == 1 ? onB(b) : onC(c);
    public override string ToString() => fold<object>(_ => _, _ => _, _ => _).ToString();
  }

  public static class F {
    public static Option<A> some<A>(this A a) => new(a);
    public static Option<A> none<A>() => default;
    public static Tpl<A, B> t<A, B>(A a, B b) => new(a, b);
    public static Tpl<A, B, C> t<A, B, C>(A a, B b, C c) => new(a, b, c);
    public static Tpl<A, B, C> flatten<A, B, C>(this Tpl<Tpl<A, B>, C> t) => new(t._1._1, t._1._2, t._2);
    public static Tpl<Tpl<A, B>, C> unflatten<A, B, C>(this Tpl<A, B, C> t) => new(new(t._1, t._2), t._3);
    public static Option<A> flatten<A>(this Option<Option<A>> o) => o.flatMap(_ => _);
    public static IEnumerable<A> flatten<A>(this IEnumerable<Option<A>> opts) => opts.SelectMany(_ => _.fold(Enumerable.Empty<A>(), a => [a]));

    public static Either<Exception, A> doTry<A>(Func<A> f) {
      try { return f(); }
      catch (Exception e) { return e; }
    }

    public static Option<A> getOrLog<A>(this Either<Exception, A> tried, string message) =>
      tried.fold(e => { Log.d.error(message, e); return default; }, a => a.some());
  }
}
