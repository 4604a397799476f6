/*
 * Formats any dictionary as {key=value,...} for log output, using the ToString of each key and
 * value.
 */
using System.Collections.Generic;
using System.Linq;

namespace ADSync_CGP
{

  public static class Dict
  {

    public static string ToDebugString<TKey, TValue>(this IDictionary<TKey, TValue> dictionary)
    {
      return "{" + string.Join(",", dictionary.Select(kv => kv.Key + "=" + kv.Value).ToArray()) + "}";
    }

  }
}
