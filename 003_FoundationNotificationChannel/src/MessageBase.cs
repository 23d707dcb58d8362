using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Serialization;
using Foundation.Annotations;
using Newtonsoft.Json.Linq;

namespace Foundation.NotificationChannel {
  /// <summary>
  /// A base message type.
  /// </summary>
  [DataContract]
  public class MessageBase {
    /// <summary>
    /// Gets a message type that is represented as an integer. It should be unique and hardcoded.
    /// </summary>
    [IgnoreDataMember]
    public virtual int MessageType { get; }

    /// <exception cref="InvalidOperationException"/>
    [DebuggerStepThrough]
    public virtual Func<JToken, T> GetMessageConverter<T>()
      where T : MessageBase {
      // A converter may be requested only for the exact runtime type; asking through a base or
      // sibling type throws.
      if (typeof(T) != GetType()) {
        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Type {0} is not {1}", typeof(T).Name, GetType().Name));
      }

      // Null means no custom converter. NotificationChannel then falls back to plain JSON
      // deserialization.
      return null;
    }
  }
}
