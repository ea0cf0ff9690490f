// Replacement of the game library's JSON config parsers (com.beltelor.LORVARELLib.Configuration), on System.Text.Json.
using System.Collections.Immutable;
using System.Text.Json.Nodes;
using com.beltelor.LORVARELLib.Functional;
using com.beltelor.LORVARELLib.Logger;

namespace com.beltelor.LORVARELLib.Configuration {
  public record ConfigLookupError(string path, string message) {
    public LogEntry toLogEntry(string message, params Tpl<string, string>[] extras) =>
      new($"{message}: {path}: {this.message}", [], [..extras]);
  }

  public class Config(string path, JsonObject root) {
    static A orThrow<A>(Either<ConfigLookupError, A> e) => e.fold(error => throw new FormatException($"{error.path}: {error.message}"), a => a);

    public delegate Either<ConfigLookupError, A> Parser<A>(string path, JsonNode node);

    public static Either<Exception, Config> parseJson(string json) {
      try { return JsonNode.Parse(json) is JsonObject o ? new Config("", o) : new FormatException("not a JSON object"); }
      catch (Exception e) { return e; }
    }

    static Parser<A> valueParser<A>(string what) => (path, node) =>
      node is JsonValue v && v.TryGetValue(out A a) ? a : new ConfigLookupError(path, $"not a {what}: {node?.ToJsonString() ?? "null"}");

    public static readonly Parser<long> longParser = valueParser<long>("long");
    public static readonly Parser<string> stringParser = valueParser<string>("string");
    public static readonly Parser<Config> configParser = (path, node) =>
      node is JsonObject o ? new Config(path, o) : new ConfigLookupError(path, "not an object");

    public static Parser<Option<A>> opt<A>(Parser<A> parser) => (path, node) =>
      node == null ? F.none<A>() : parser(path, node).flatMap<Option<A>>(a => a.some());

    Either<ConfigLookupError, A> eitherGet<A>(string key, Parser<A> parser) =>
      root.TryGetPropertyValue(key, out var node) ? parser($"{path}.{key}", node) : new ConfigLookupError($"{path}.{key}", "missing");

    public A get<A>(string key, Parser<A> parser) => orThrow(eitherGet(key, parser));

    public ImmutableArray<A> getList<A>(string key, Parser<A> parser) =>
      get<ImmutableArray<A>>(key, (p, node) => node is JsonArray arr
        ? arr.Select((n, i) => orThrow(parser($"{p}[{i}]", n))).ToImmutableArray()
        : new ConfigLookupError(p, "not a list"));

    public Either<ConfigLookupError, A> eitherAs<A>(Parser<A> parser) => parser(path, root);
  }

  public static class ConfigParserOps {
    public static Config.Parser<B> flatMapTry<A, B>(this Config.Parser<A> parser, Func<string, A, B> f) => (path, node) =>
      parser(path, node).flatMap<B>(a => {
        try { return f(path, a); }
        catch (Exception e) { return new ConfigLookupError(path, e.Message); }
      });
  }
}
