// Stand-in for the maker's helper-extension library (System.SystemExtension): a small working
// replacement with only the members the program calls. Not the maker's code.
using System.Collections;
using System.Text;
using Newtonsoft.Json;

namespace System.SystemExtension;

public static class SystemExtensions
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public static bool IsEmptyItems(this object? o) => o switch
    {
        null => true,
        string s => string.IsNullOrWhiteSpace(s),
        IEnumerable e => !e.GetEnumerator().MoveNext(),
        _ => false
    };

    public static bool IsNotEmptyItems(this object? o) => !o.IsEmptyItems();

    public static string IfEmptyUse(this string? s, string other) => s.IsEmptyItems() ? other : s!;

    public static T FromJSONObject<T>(this string? json, T defaultValue = default!)
    {
        if (json.IsEmptyItems()) return defaultValue;
        return JsonConvert.DeserializeObject<T>(json!) ?? defaultValue;
    }

    public static string ToJSONString(this object? o, bool indented = false, bool ignoreNull = false) =>
        JsonConvert.SerializeObject(o, indented ? Formatting.Indented : Formatting.None,
            new JsonSerializerSettings { NullValueHandling = ignoreNull ? NullValueHandling.Ignore : NullValueHandling.Include });

    public static string FromBase64(this string s) => Encoding.UTF8.GetString(Convert.FromBase64String(s));

    public static string ToBase64(this string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    /// <summary>The same number for the same text in every process (string.GetHashCode is randomised).</summary>
    public static int GetStringStableHashCode(this string s)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < s.Length && s[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ s[i];
                if (i == s.Length - 1 || s[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ s[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }

    /// <summary>GET as text; null when the server answers with a failure status.</summary>
    public static async Task<string?> GetUrlStringAsync(this string url, Dictionary<string, string>? headers = null, string? token = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        foreach (var h in headers ?? new()) request.Headers.TryAddWithoutValidation(h.Key, h.Value);
        if (token.IsNotEmptyItems()) request.Headers.Authorization = new("Bearer", token);
        using var response = await Http.SendAsync(request);
        return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
    }

    /// <summary>Reads the whole response into memory so it can be read at any position.</summary>
    public static async Task<Stream> GetSeekableStreamAsync(this HttpClient http, string url)
    {
        var ms = new MemoryStream(await http.GetByteArrayAsync(url));
        return ms;
    }

    public static void Shuffle<T>(this IList<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = Random.Shared.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    public static string? GetStringValueByKey(this IDictionary<string, string>? d, string key) =>
        d != null && d.TryGetValue(key, out var v) ? v : null;

    public static string? TryGetValue(this Dictionary<string, string> d, string key) => d.GetStringValueByKey(key);

    public static double? AsDouble(this string? s) =>
        double.TryParse(s, Globalization.NumberStyles.Any, Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
}

/// <summary>A parameter object carrying one IMDb id.</summary>
public class s<T>
{
    public s(T imdbId) => IMDbId = imdbId;
    public T IMDbId { get; set; }
}

/// <summary>A pair of values that serialises as Item1 and Item2.</summary>
public class t<T1, T2>
{
    public t(T1 item1, T2 item2) { Item1 = item1; Item2 = item2; }
    public T1 Item1 { get; set; }
    public T2 Item2 { get; set; }
}
