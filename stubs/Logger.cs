// Replacement of the game library's logger (com.beltelor.LORVARELLib.Logger): writes to the console.
using System.Collections.Immutable;
using com.beltelor.LORVARELLib.Functional;

namespace com.beltelor.LORVARELLib.Logger {
  public record LogEntry(string message, ImmutableArray<Tpl<string, string>> tags, ImmutableArray<Tpl<string, string>> extras) {
    public static LogEntry fromException(string message, Exception e) =>
      new($"{message}: {e.Message}", [], [F.t("exception", e.ToString())]);
    public LogEntry withMessage(Func<string, string> f) => this with { message = f(message) };
    public override string ToString() =>
      message + string.Concat(tags.Concat(extras).Select(t => $"\n  {t._1}: {t._2}"));
  }

  public class Log {
    public enum Level { Debug, Info, Warn, Error }
    public static readonly Log d = new();
    public Level level = Level.Info;
    public bool isDebug() => level <= Level.Debug;
    public bool isInfo() => level <= Level.Info;
    public bool isWarn() => level <= Level.Warn;
    public void debug(string message) => write(Level.Debug, message);
    public void info(string message) => write(Level.Info, message);
    public void warn(LogEntry entry) => write(Level.Warn, entry.ToString());
    public void error(LogEntry entry) => write(Level.Error, entry.ToString());
    public void error(string message, Exception e = null) => write(Level.Error, e == null ? message : $"{message}: {e}");
    void write(Level at, string message) { if (level <= at) Console.WriteLine($"[{at}] {message}"); }
  }
}
