// Stand-in for the Unity engine: the few members the game calls, set by the host that plays the engine's part.
using System.Reflection;

namespace UnityEngine {
  public enum RuntimePlatform { LinuxPlayer, Android }

  public static class Application {
    public static RuntimePlatform platform = RuntimePlatform.LinuxPlayer;
    public static string persistentDataPath = Path.GetTempPath();
  }

  /// <summary>Makes the C# stand-in named like the Java class and calls its methods by name.</summary>
  public class AndroidJavaObject {
    readonly object java;
    public AndroidJavaObject(string className, params object[] args) =>
      java = Activator.CreateInstance(Type.GetType(className, true), args);
    internal AndroidJavaObject(object java) => this.java = java;
    public void Call(string methodName, params object[] args) => Call<object>(methodName, args);
    public R Call<R>(string methodName, params object[] args) => (R) java.GetType().GetMethod(methodName).Invoke(java, args);
  }

  /// <summary>A C# object that Java calls by method name, as the listener interfaces do.</summary>
  public class AndroidJavaProxy(string javaInterface) {
    public readonly string javaInterface = javaInterface;
    public virtual object Invoke(string methodName, object[] args) =>
      GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, args);
  }

  public class WWWForm {
    internal readonly List<KeyValuePair<string, string>> fields = [];
    public void AddField(string name, string value) => fields.Add(new(name, value));
  }
}

namespace UnityEngine.Networking {
  /// <summary>
  /// Sends a real HTTP POST. The environment variable UNITY_WEB_REQUEST_ORIGIN (as http://127.0.0.1:5000)
  /// replaces the scheme, host and port of the URL.
  /// </summary>
  public class UnityWebRequest(string url, WWWForm form) {
    static readonly HttpClient client = new();
    public readonly string url = url;
    public string error { get; private set; }
    public DownloadHandler downloadHandler { get; private set; }

    public static UnityWebRequest Post(string url, WWWForm form) => new(url, form);

    public async Task SendWebRequest() {
      try {
        var origin = Environment.GetEnvironmentVariable("UNITY_WEB_REQUEST_ORIGIN");
        var target = origin == null ? url : origin.TrimEnd('/') + new Uri(url).PathAndQuery;
        var response = await client.PostAsync(target, new FormUrlEncodedContent(form.fields));
        downloadHandler = new(await response.Content.ReadAsStringAsync());
        if (!response.IsSuccessStatusCode) error = $"HTTP {(int) response.StatusCode} {response.ReasonPhrase}";
      }
      catch (Exception e) { error = e.Message; }
    }
  }

  public record DownloadHandler(string text);
}
