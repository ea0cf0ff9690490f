// Replacement of the game library's binary serialization (com.beltelor.LORVARELLib.Data).
using System.Collections.Immutable;
using com.beltelor.LORVARELLib.Functional;

namespace com.beltelor.LORVARELLib.Data {
  public record Rope(byte[] bytes) { public byte[] toArray() => bytes; }
  public record DeserializeInfo<A>(A value);

  public interface ISerializer<in A> {
    void write(BinaryWriter w, A a);
    Rope serialize(A a) {
      var stream = new MemoryStream();
      write(new BinaryWriter(stream), a);
      return new(stream.ToArray());
    }
  }

  public interface IDeserializer<A> {
    Option<A> read(BinaryReader r);
    /// <summary>None when the bytes are not exactly one A.</summary>
    Option<DeserializeInfo<A>> deserialize(byte[] data) {
      try {
        var r = new BinaryReader(new MemoryStream(data));
        var a = read(r);
        return r.BaseStream.Position == data.Length ? a.map(v => new DeserializeInfo<A>(v)) : default;
      }
      catch (Exception) { return default; }
    }
  }

  public interface ISerializedRW<A> : ISerializer<A>, IDeserializer<A>;

  public static class SerializedRW {
    class RW<A>(Action<BinaryWriter, A> writer, Func<BinaryReader, Option<A>> reader) : ISerializedRW<A> {
      public void write(BinaryWriter w, A a) => writer(w, a);
      public Option<A> read(BinaryReader r) => reader(r);
    }

    public static readonly ISerializedRW<string> str = new RW<string>((w, s) => w.Write(s), r => r.ReadString().some());
    public static readonly ISerializedRW<DateTime> dateTime =
      new RW<DateTime>((w, d) => w.Write(d.ToBinary()), r => DateTime.FromBinary(r.ReadInt64()).some());

    public static ISerializedRW<ImmutableArray<A>> immutableArray<A>(ISerializedRW<A> rw) => new RW<ImmutableArray<A>>(
      (w, arr) => { w.Write(arr.Length); foreach (var a in arr) rw.write(w, a); },
      r => {
        var count = r.ReadInt32();
        var items = ImmutableArray.CreateBuilder<A>();
        for (var i = 0; i < count; i++) foreach (var a in rw.read(r)) items.Add(a);
        return items.Count == count ? items.ToImmutable().some() : default;
      }
    );

    public static ISerializedRW<Tpl<A, B>> and<A, B>(this ISerializedRW<A> rwA, ISerializedRW<B> rwB) => new RW<Tpl<A, B>>(
      (w, t) => { rwA.write(w, t._1); rwB.write(w, t._2); },
      r => rwA.read(r).flatMap(a => rwB.read(r).map(b => F.t(a, b)))
    );

    public static ISerializedRW<B> map<A, B>(this ISerializedRW<A> rw, Func<A, Option<B>> deserialize, Func<B, A> serialize) =>
      new RW<B>((w, b) => rw.write(w, serialize(b)), r => rw.read(r).flatMap(deserialize));
  }
}
