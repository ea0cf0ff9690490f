// Replacement of the game library's in-game debug console (com.beltelor.LORVARELLib.Components.DebugConsole):
// show() asks the game for its commands, which then run by name from `commands`.
namespace com.beltelor.LORVARELLib.Components.DebugConsole {
  public class DConsole {
    public static readonly DConsole instance = new();
    public event Action<DConsole> onShow;
    public readonly Dictionary<string, Func<object>> commands = [];

    public void show() {
      commands.Clear();
      onShow?.Invoke(this);
    }

    public Registrar registrarFor(string prefix) => new(this, prefix);

    public class Registrar(DConsole console, string prefix) {
      public void register<A>(string name, Func<A> run) => console.commands[$"{prefix}/{name}"] = () => run();
      public void register(string name, Action run) => register(name, () => { run(); return "done"; });
    }
  }
}
