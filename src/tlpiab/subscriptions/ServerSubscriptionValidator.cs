/*
 * Checks Android subscription status against a remote server and keeps local copies of
 * subscription data on disk. AndroidSubscriptionToken and AndroidSharedSubscriptionData both
 * persist through SerializationToFile. That helper writes serialized bytes to a path, reads them
 * back, and deletes any file it cannot deserialize. Shared data stores email hashes, an expiration
 * date and a hash over both, and readData drops any record whose hash no longer matches.
 * validateSubscription posts emails and tokens as a form, then turns the HTTP result, through JSON
 * parsing, into a CheckResponse whose optional state holds a ValidSubscription.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using com.beltelor.Cryptography;
using com.beltelor.LORVARELLib.Collection;
using com.beltelor.LORVARELLib.Concurrent;
using com.beltelor.LORVARELLib.Configuration;
using com.beltelor.LORVARELLib.Data;
using com.beltelor.LORVARELLib.Extensions;
using com.beltelor.LORVARELLib.Filesystem;
using com.beltelor.LORVARELLib.Functional;
using com.beltelor.LORVARELLib.Logger;
using UnityEngine;
using UnityEngine.Networking;
using static com.beltelor.LORVARELLib.Functional.F;

namespace com.beltelor.LORVARELGame.tlpiab.subscriptions {
  internal static class ServerSubscriptionValidator {
    const string LORVAREL_SUBSCRIPTIONS_SERVER = "https://subscriptions.example/";
    const string CHECK_URL = "https://subscriptions.example/check";

    public struct AndroidSubscriptionToken {
      public readonly string appSku, purchaseSku, purchaseToken;

      public AndroidSubscriptionToken(
        string appSku, string purchaseSku, string purchaseToken
      ) {
        this.appSku = appSku;
        this.purchaseSku = purchaseSku;
        this.purchaseToken = purchaseToken;
      }

      /// <summary>
      /// Fields are written in the order appSku, purchaseSku, purchaseToken. The read mapping
      /// always returns Some, so it adds no rejection of its own beyond the string readers.
      /// </summary>
      static readonly ISerializedRW<AndroidSubscriptionToken> serializedRW =
        SerializedRW.str.and(SerializedRW.str).and(SerializedRW.str)
        .map(
          t => {
            var flat = t.flatten();
            return new AndroidSubscriptionToken(flat._1, flat._2, flat._3).some();
          },
          token => F.t(token.appSku, token.purchaseSku, token.purchaseToken).unflatten()
        );

      /// <summary>
      /// This data is saved locally in case there are network issues,
      /// the user's token should still be available, so that we could validate it locally.
      /// </summary>
      public void saveToken(PathStr path) =>
        SerializationToFile.saveToFile(path, this, serializedRW);

      /// <summary>
      /// Returns None when the file is absent, unreadable or not deserializable. In the last case
      /// readFromFile also deletes the file.
      /// </summary>
      public static Option<AndroidSubscriptionToken> readToken(PathStr path) =>
        SerializationToFile.readFromFile(path, serializedRW);

      /// <summary>
      /// Deletes the token if it exists.
      /// </summary>
      public static void deleteToken(PathStr path) =>
        SerializationToFile.deleteFile(path);

      public override string ToString() =>
        $"{nameof(AndroidSubscriptionToken)}[" +
        $"{nameof(appSku)}: {appSku}, " +
        $"{nameof(purchaseSku)}: {purchaseSku}, " +
        $"{nameof(purchaseToken)}: {purchaseToken}" +
        "]";
    }

    /**
     * Struct that allows sharing data between Android devices.
     * This is used to share subscription among android devices.
     **/
    public struct AndroidSharedSubscriptionData {
      readonly ImmutableArray<string> emailHashes;
      public readonly DateTime expirationDate;
      readonly string dataHash;

      /// <summary>
      /// Covers only the hashes and the date, not dataHash, so the stored hash is never part of its
      /// own input. It must list the same fields that calculateHash is meant to protect.
      /// </summary>
      static readonly ISerializedRW<Tpl<ImmutableArray<string>, DateTime>> serializedRWForHash =
        SerializedRW.immutableArray(SerializedRW.str).and(SerializedRW.dateTime);

      static readonly ISerializedRW<AndroidSharedSubscriptionData> serializedRW =
        SerializedRW.immutableArray(SerializedRW.str).and(SerializedRW.dateTime).and(SerializedRW.str)
        .map(
          _t => {
            var flat = _t.flatten();
            return new AndroidSharedSubscriptionData(flat._1, flat._2, flat._3).some();
          },
          data => F.t(data.emailHashes, data.expirationDate, data.dataHash).unflatten()
        );

      /// <summary>
      /// The only public way to build this struct, since the constructor is private. Each email is
      /// hashed first, then calculateHash runs over the resulting hashes and the date, so a fresh
      /// value always passes isValid.
      /// </summary>
      public static AndroidSharedSubscriptionData a(
        ImmutableArray<string> emails, DateTime expirationDate
      ) {
        var emailHashes = emails.map(hashEmail);
        return new AndroidSharedSubscriptionData(
          emailHashes, expirationDate, calculateHash(emailHashes, expirationDate)
        );
      }

      /// <summary>
      /// Don't save emails locally for privacy concerns,
      /// we'll save their hashes so we only validate with those hashes and don't
      /// store plaintext versions which can leak email addresses.
      /// </summary>
      static string hashEmail(string email) => CryptoHash.calculate(email, CryptoHash.Kind.MD5).asString();

      /// <summary>
      /// Private, so callers get instances only through a or through deserialization in readData.
      /// </summary>
      AndroidSharedSubscriptionData(
        ImmutableArray<string> emailHashes, DateTime expirationDate, string dataHash
      ) {
        this.emailHashes = emailHashes;
        this.expirationDate = expirationDate;
        this.dataHash = dataHash;
      }

      /// <summary>
      /// Hashes each candidate and checks membership, with no normalization of the strings here. An
      /// empty emails array therefore gives false.
      /// </summary>
      public bool containsAnyEmail(ImmutableArray<string> emails) {
        // Copied to a local because a lambda inside a struct instance member cannot capture this.
        var emailHashes = this.emailHashes;
        return emails.Any(email => emailHashes.Contains(hashEmail(email)));
      }

      /// <summary>
      /// Recomputes the hash from the current hashes and date and compares it with the stored one.
      /// Any edit to either field without a matching dataHash makes this false.
      /// </summary>
      bool isValid() => calculateHash(emailHashes, expirationDate) == dataHash;

      static string calculateHash(ImmutableArray<string> emailHashes, DateTime expirationDate) =>
        CryptoHash.calculate(
          serializedRWForHash.serialize(F.t(emailHashes, expirationDate)).toArray(), CryptoHash.Kind.MD5
        ).asString();

      public void saveData(PathStr path) =>
        SerializationToFile.saveToFile(path, this, serializedRW);

      /// <summary>
      /// The filter turns a hash mismatch into None. Unlike a deserialization failure, a mismatched
      /// file is left on disk.
      /// </summary>
      public static Option<AndroidSharedSubscriptionData> readData(PathStr path) {
        var data = SerializationToFile.readFromFile(path, serializedRW);
        return data.filter(b => b.isValid());
      }

      public override string ToString() =>
        $"{nameof(AndroidSharedSubscriptionData)}[" +
        $"{nameof(emailHashes)}: {emailHashes}, " +
        $"{nameof(expirationDate)}: {expirationDate}, " +
        $"{nameof(dataHash)}: {dataHash}" +
        "]";
    }

    /// <summary>
    /// Shared file I/O for both persisted structs. Every failure is logged rather than thrown.
    /// </summary>
    static class SerializationToFile {
      /// <summary>
      /// Exceptions are caught and logged, so callers get no signal that a save failed.
      /// </summary>
      public static void saveToFile<A>(PathStr path, A obj, ISerializer<A> serializedRW) {
        try {
          if (Log.d.isInfo()) Log.d.info($"{nameof(saveToFile)}({path})");
          File.WriteAllBytes(path.path, serializedRW.serialize(obj).toArray());
        }
        catch (Exception ex) {
          Log.d.error($"Exception in {nameof(saveToFile)}", ex);
        }
      }

      /// <summary>
      /// File.Delete does not throw for a missing file, so calling this on an absent path is
      /// harmless. Other I/O errors are only logged.
      /// </summary>
      public static void deleteFile(PathStr path) {
        try {
          File.Delete(path.path);
        }
        catch (Exception ex) {
          Log.d.error($"Exception in {nameof(deleteFile)}", ex);
        }
      }

      public static Option<A> readFromFile<A>(
        PathStr path, IDeserializer<A> serializedRW
      ) {
        // A missing file yields None without logging. An existing file is read and deserialized.
        // Thrown exceptions are caught by doTry, logged by getOrLog and become None. The two
        // flatten calls collapse the nested Options into one.
        return doTry(() =>
          File.Exists(path.path)
          .opt(() => {
            var data = File.ReadAllBytes(path.path);
            var resOpt = serializedRW.deserialize(data);
            var res = resOpt.map(a => a.value);
            // The undeserializable file is deleted so later reads do not keep hitting the same bad
            // data.
            if (res.isNone) {
              if (Log.d.isInfo()) Log.d.info($"Can't deserialize {path}, deleting."); 
              deleteFile(path);
            }
            return res;
          })
          .flatten()
        ).getOrLog("Error in readFromFile").flatten();
      }
    }

    public struct ValidSubscription {
      public readonly DateTime until;
      public readonly ImmutableArray<string> purchaseSkusThatAreNew;

      public ValidSubscription(
        DateTime until, ImmutableArray<string> purchaseSkusThatAreNew
      ) {
        this.until = until;
        this.purchaseSkusThatAreNew = purchaseSkusThatAreNew;
      }

      /// <summary>
      /// The input is milliseconds since the Unix epoch, converted to local time. For example, 1500
      /// becomes 1.5 seconds after the epoch, shifted to the device's zone.
      /// </summary>
      static readonly Config.Parser<DateTime> timestampParser =
        Config.longParser.flatMapTry((_, milliseconds) =>
          milliseconds.fromUnixTimestampInMilliseconds().ToLocalTime()
        );

      /// <summary>
      /// Both "until" and "purchaseSkusThatAreNew" are read from the config object. A failure in
      /// either one fails the whole parse.
      /// </summary>
      public static readonly Config.Parser<ValidSubscription> parser =
        Config.configParser.flatMapTry((_, cfg) =>
          new ValidSubscription(
            cfg.get("until", timestampParser),
            cfg.getList("purchaseSkusThatAreNew", Config.stringParser).ToImmutableArray()
          )
        );

      public override string ToString() =>
        $"{nameof(ValidSubscription)}[" +
        $"{nameof(until)}: {until}, " +
        $"{nameof(purchaseSkusThatAreNew)}: {purchaseSkusThatAreNew.mkStringEnum(", ", "[", "]")}" +
        "]";
    }

    /// <summary>
    /// The constructor is private, so instances come only from parser.
    /// </summary>
    public class CheckResponse {
      public Option<ValidSubscription> state { get; }

      CheckResponse(Option<ValidSubscription> state) {
        this.state = state;
      }

      public static readonly Config.Parser<CheckResponse> parser;

      /// <summary>
      /// The parser is built in the static constructor so it exists before first use. "state" is
      /// read through Config.opt, which yields the Option that stands for no valid subscription.
      /// </summary>
      static CheckResponse() {
        var stateOptParser = Config.opt(ValidSubscription.parser);

        parser =
        Config.configParser.flatMapTry((_, cfg) =>
          new CheckResponse(cfg.get("state", stateOptParser))
        );
      }

      public override string ToString() => $"{nameof(CheckResponse)}({state})";
    }

    /// <summary>
    /// Sends the google account emails and the subscription tokens to the subscriptions server
    /// and asks whether the user has a valid subscription.
    ///
    /// If the server can validate at least one subscription, the response state holds a ValidSubscription,
    /// where until is the date of expiry of the subscription on the server.
    ///
    /// If there is no valid subscription, the response state is empty.
    ///
    /// If a different error occurred (such as a server error, network issue or unparseable response),
    /// a LogEntry describing it is returned.
    /// </summary>
    public static Future<Either<LogEntry, CheckResponse>> validateSubscription(
      NonEmpty<ImmutableArray<string>> googleAccountEmails,
      IEnumerable<AndroidSubscriptionToken> tokens
    ) {
      // Exceptions thrown while building the form or request become an already completed future
      // holding a LogEntry, so callers always receive a Future.
      try {
        var wwwForm = new WWWForm();
        // Every email is added under the same field name. Each token then adds three fields in
        // order, so a triple is linked only by position: two tokens send appSku twice, then
        // purchaseSku twice, and so on. With no tokens, only emails are sent.
        foreach (var email in googleAccountEmails.a) wwwForm.AddField("emails", email);
        foreach (var subscription in tokens) {
          wwwForm.AddField("appSku", subscription.appSku);
          wwwForm.AddField("purchaseSku", subscription.purchaseSku);
          wwwForm.AddField("purchaseToken", subscription.purchaseToken);
        }
        var request = UnityWebRequest.Post(CHECK_URL, wwwForm);
        var future = request.toFuture();

        // Transport errors become LogEntry values. On success, the response body text goes through
        // parseResponse.
        return future.map(e =>
          e.mapLeft(err => err.toLogEntry()).flatMap(re =>
            parseResponse(re.downloadHandler.text, CheckResponse.parser)
          )
        );
      }
      catch (Exception e) {
        return Future<Either<LogEntry, CheckResponse>>.successful(
          (Either<LogEntry, CheckResponse>) LogEntry.fromException(nameof(validateSubscription), e)
        );
      }
    }

    /// <summary>
    /// Parsing runs in two stages: JSON syntax first, then the structure through the given parser.
    /// Each stage produces its own LogEntry, and both attach the raw body under "json".
    /// </summary>
    static Either<LogEntry, A> parseResponse<A>(string json, Config.Parser<A> parser) =>
      Config.parseJson(json)
      .mapLeft(parsingError => 
        new LogEntry(
          "Error while parsing subscription server JSON",
          ImmutableArray<Tpl<string, string>>.Empty,
          ImmutableArray.Create(t("json", json))
        )
      )
      .flatMap(cfg =>
        cfg.eitherAs(parser).mapLeft(lookupError =>
          lookupError.toLogEntry($"Error while parsing {typeof(A)} from JSON", t("json", json))
        )
      );
  }
}
