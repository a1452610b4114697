/*
 * Turns credit values into interface lines through L10n, so the text follows the current language
 * and numbers and dates use its culture. Each key passed to Tr or Fill is an English line that is
 * also shown when no translation exists. Lenient<T> reads each value into a JsonDocument first, so
 * one badly shaped value becomes its default instead of failing the whole read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Solrito.Core;
/// <summary>Credit balances, packs and rates as lines of the interface.</summary>
public static class CreditWords
{
    /// <summary>
    /// Mine is the balance and Need the cost; each known state picks its own line. Any other state
    /// returns null, so the caller has nothing to show.
    /// </summary>
    public static string Line(CreditCheck check) => check.State switch
    {
        CreditState.Left => L10n.Fill("Credits left: {count}", ("count", L10n.Number(check.Mine))),
        CreditState.Uses => L10n.Fill("Uses {count} of your {left} credits", ("count", L10n.Number(check.Need)), ("left", L10n.Number(check.Mine))),
        CreditState.Needs => L10n.Fill("Needs {count} credits, you have {left}", ("count", L10n.Number(check.Need)), ("left", L10n.Number(check.Mine))),
        CreditState.NoneLeft => L10n.Tr("You have no credits left for this."),
        _ => null
    };
    /// <summary>A pack, labelled by its source, with its expiry date when it has one.</summary>
    public static string Pack(CreditPack pack) => pack.ExpiresAt is { } until
        ? pack.Source switch
        {
            "paddle" => L10n.Fill("Pack · until {date}", ("date", L10n.Day(until))),
            "welcome" => L10n.Fill("Welcome credits · until {date}", ("date", L10n.Day(until))),
            _ => L10n.Fill("From Solrito · until {date}", ("date", L10n.Day(until)))
        }
        : L10n.Tr(pack.Source switch { "paddle" => "Pack", "welcome" => "Welcome credits", _ => "Credits from Solrito" });
    /// <summary>A number of credits, with the common counts translated as whole lines.</summary>
    public static string Rate(int credits) => credits switch
    {
        1 => L10n.Tr("1 credit"),
        2 => L10n.Tr("2 credits"),
        10 => L10n.Tr("10 credits"),
        _ => L10n.Fill("{count} credits", ("count", L10n.Number(credits)))
    };
}

/// <summary>Reads a value of the wrong shape as its default instead of failing the whole document.</summary>
public sealed class Lenient<T> : JsonConverter<T>
{
    /// <summary>
    /// With this set, JSON null also comes to Read and deserializes to the default of T.
    /// </summary>
    public override bool HandleNull => true;
    /// <summary>
    /// ParseValue consumes the whole value from the reader before conversion is tried, so on
    /// failure the reader already sits past it and the enclosing object goes on reading. Example:
    /// "count": "many" read as an int gives 0.
    /// </summary>
    public override T? Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        using var json = JsonDocument.ParseValue(ref reader);
        try { return json.RootElement.Deserialize<T>(options); }
        catch (JsonException) { return default; }
        catch (InvalidOperationException) { return default; }
        catch (FormatException) { return default; }
        catch (NotSupportedException) { return default; }
    }
    /// <summary>
    /// Writing is not lenient; the value is serialized as usual.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => JsonSerializer.Serialize(writer, value, options);
}
