using Newtonsoft.Json.Linq;
using System;

namespace SytaRen.TransferModel.Session {
  public partial class SessionData {
    public partial class SessionEvent {
      /// <summary>
      /// The value as T: the plain value when it already is one, the JSON object Json.NET leaves
      /// after a round trip converted to T, and numbers (long for int) converted.
      /// </summary>
      public T GetValue<T>() {
        if (Value is T value) {
          return value;
        }
        if (Value is JToken token) {
          return token.ToObject<T>();
        }
        return (T)Convert.ChangeType(Value, typeof(T));
      }
    }
  }
}
