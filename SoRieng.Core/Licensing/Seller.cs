using System.Reflection;

namespace SoRieng.Core.Licensing;

/// <summary>
/// The seller details embedded in the build (seller.properties). <see cref="PublicKey"/> comes from
/// the embedded public-key.txt and only verifies keys.
/// </summary>
public sealed class Seller
{
    public string Name { get; init; } = "";
    public string Email { get; init; } = "";
    public string Youtube { get; init; } = "";
    public string BankBin { get; init; } = "";
    public string BankAccount { get; init; } = "";
    public string BankHolder { get; init; } = "";
    /// <summary>The seller's verification key (base64 SubjectPublicKeyInfo, whitespace removed).</summary>
    public string PublicKey { get; init; } = "";
    /// <summary>The launch price.</summary>
    public long Price { get; init; }
    /// <summary>The list price that applies from <c>LaunchPriceUntil</c> (0 = none). <c>pcListPrice</c> wins over the legacy <c>listPrice</c>.</summary>
    public long ListPrice { get; init; }
    public long LaunchPriceUntil { get; init; }
    /// <summary>False when the seller's verification key isn't embedded: the app still runs,
    /// but no key can be verified.</summary>
    public bool CanActivate => PublicKey.Length > 0;

    public long CurrentPrice(long now) => License.CurrentPrice(now, Price, ListPrice, LaunchPriceUntil);

    public static Seller Embedded { get; } = Load();

    private static Seller Load()
    {
        var asm = Assembly.GetExecutingAssembly();
        string Res(string name)
        {
            using var s = asm.GetManifestResourceStream(name);
            // A missing resource reads as empty. With no public key CanActivate is false, and with
            // no properties every field keeps its default.
            return s is null ? "" : new StreamReader(s).ReadToEnd();
        }
        var p = ParseProperties(Res("seller.properties"));
        string Get(string k) => p.TryGetValue(k, out var v) ? v.Trim() : "";
        // A missing or unparsable number reads as 0.
        long Num(string k) => long.TryParse(Get(k), out var v) ? v : 0;
        // Day D becomes midnight at the start of D+1 in UTC+7, which is 17:00 UTC on D. A missing
        // or unparsable date leaves 0, meaning the launch price has no end.
        long launchTill = 0;
        // The launch price holds through the whole given day in UTC+7.
        if (DateTime.TryParseExact(Get("launchPriceUntil"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d))
            launchTill = new DateTimeOffset(d.AddDays(1), TimeSpan.FromHours(7)).ToUnixTimeMilliseconds();
        return new Seller
        {
            Name = Get("name"), Email = Get("email"), Youtube = Get("youtube"),
            BankBin = Get("bankBin"), BankAccount = Get("bankAccount"), BankHolder = Get("bankHolder"),
            Price = Num("price"), ListPrice = Num("pcListPrice") > 0 ? Num("pcListPrice") : Num("listPrice"), LaunchPriceUntil = launchTill,
            PublicKey = new string(Res("public-key.txt").Where(c => !char.IsWhiteSpace(c)).ToArray()),
        };
    }

    /// <summary>Java/Python .properties subset: key=value lines, # comments, whitespace trimmed.</summary>
    public static Dictionary<string, string> ParseProperties(string text)
    {
        var result = new Dictionary<string, string>();
        // Splitting on '\n' and then trimming also handles CRLF line ends.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // Lines starting with '!' are comments too.
            if (line.Length == 0 || line[0] is '#' or '!') continue;
            var i = line.IndexOf('=');
            // The split is at the first '=', so values may contain '='. Lines with no key are
            // skipped, and a repeated key keeps its last value.
            if (i > 0) result[line[..i].Trim()] = line[(i + 1)..].Trim();
        }
        return result;
    }
}
