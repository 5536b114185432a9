using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ElreRo.Common
{
    /// <summary>
    /// Runs a body, hands any exception to the handler, and always runs the final action.
    /// </summary>
    public static class TryCatch
    {
        public static void Exec(Action body, Action<Exception> onError = null, Action final = null)
        {
            try
            {
                body();
            }
            catch (Exception ex)
            {
                // Without onError the exception is swallowed.
                onError?.Invoke(ex);
            }
            finally
            {
                // Runs after onError. If onError throws, this still runs and the exception
                // propagates.
                final?.Invoke();
            }
        }

        public static T Exec<T>(Func<T> body, Func<Exception, T> onError = null, Action final = null)
        {
            try
            {
                return body();
            }
            catch (Exception ex)
            {
                // Without onError a failure returns default(T), which cannot be told apart from a
                // body that returned the same value.
                return onError == null ? default(T) : onError(ex);
            }
            finally
            {
                final?.Invoke();
            }
        }

        public static async Task ExecAsync(Func<Task> body, Action<Exception> onError = null, Action final = null)
        {
            try
            {
                // body() is inside the try, so exceptions thrown before its first await are caught
                // as well.
                await body();
            }
            catch (Exception ex)
            {
                onError?.Invoke(ex);
            }
            finally
            {
                final?.Invoke();
            }
        }
    }

    /// <summary>
    /// Runs an action again after a failure; when every try failed, the last exception goes to onFail.
    /// </summary>
    public static class Retryer
    {
        public static void Retry(Action action, Action<Exception> onFail = null, int retries = 3)
        {
            // retries counts repeats after the first call: the default 3 means up to 4 calls, and
            // 0 or less means one call.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception ex)
                {
                    if (tries >= retries)
                    {
                        onFail?.Invoke(ex);
                        return;
                    }
                    // Waits 100, 200, then 300 ms (600 ms in all with the default), blocking the
                    // calling thread.
                    Task.Delay(100 * (tries + 1)).Wait();
                }
            }
        }
    }

    public static class Serializer
    {
        public static string JsonSerialize(object data)
        {
            return JsonConvert.SerializeObject(data);
        }

        public static T JsonDeserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}

namespace ElreRo.Common.Extensions
{
    public static class Extensions
    {
        public static string JsonSerialize(this object data, bool indented = false)
        {
            return JsonConvert.SerializeObject(data, indented ? Formatting.Indented : Formatting.None);
        }

        public static T JsonDeserialize<T>(this string json)
        {
            return Serializer.JsonDeserialize<T>(json);
        }

        /// <summary>
        /// Deep copy through JSON, so the copy shares nothing with the original.
        /// </summary>
        public static T Clone<T>(this T data)
        {
            // Only what Json.NET writes and reads back survives; a null input gives default(T).
            return Serializer.JsonDeserialize<T>(Serializer.JsonSerialize(data));
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            // Iterates a snapshot, so the action may change the source collection.
            foreach (var item in items.ToList())
            {
                action(item);
            }
        }

        public static string Base64Decode(this string text)
        {
            // Null and empty are returned unchanged; invalid Base64 throws FormatException.
            return string.IsNullOrEmpty(text) ? text : System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }

        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key)
        {
            var seen = new HashSet<TKey>();
            // Lazy; the first item for each key is kept.
            return items.Where(i => seen.Add(key(i)));
        }
    }
}
