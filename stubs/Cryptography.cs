// Replacement of the game library's hashing (com.beltelor.Cryptography), on System.Security.Cryptography.
using System.Security.Cryptography;
using System.Text;

namespace com.beltelor.Cryptography {
  public static class CryptoHash {
    public enum Kind { MD5 }
    public readonly record struct Hash(byte[] bytes) {
      public string asString() => Convert.ToHexStringLower(bytes);
    }
    public static Hash calculate(string text, Kind kind) => calculate(Encoding.UTF8.GetBytes(text), kind);
    public static Hash calculate(byte[] data, Kind kind) => new(MD5.HashData(data));
  }
}
