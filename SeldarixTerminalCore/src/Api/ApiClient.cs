using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>
/// JSON casing contract shared by every DTO: server-side properties are
/// snake_case (`product_name`, `actual_count`, ...). Enabling SnakeCaseLower
/// makes C# PascalCase properties resolve to those names automatically.
/// </summary>
public static class ApiJson
{
    /// <summary>
    /// One shared instance; System.Text.Json caches type metadata per options object, and every DTO
    /// relies on this registration for snake_case and string-tolerant values.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters =
        {
            new FlexibleDecimalConverter(),
            new NullableFlexibleDecimalConverter(),
            new FlexibleDateTimeConverter(),
            new NullableFlexibleDateTimeConverter(),
            new FlexibleBoolConverter(),
            new NullableFlexibleBoolConverter(),
        },
    };
}

/// <summary>Bool that tolerates JSON `true`/`false`/`0`/`1`/`"true"`/`"1"`.</summary>
public class FlexibleBoolConverter : JsonConverter<bool>
{
    /// <summary>
    /// Any token other than true, false, number, string or null throws, so an object or array in a
    /// bool slot fails the whole payload.
    /// </summary>
    internal static bool ReadValue(ref Utf8JsonReader reader) => reader.TokenType switch
    {
        JsonTokenType.True => true,
        JsonTokenType.False => false,
        JsonTokenType.Number => reader.GetInt32() != 0,
        JsonTokenType.String => ParseString(reader.GetString()),
        JsonTokenType.Null => false,
        _ => throw new JsonException($"Cannot convert {reader.TokenType} to bool."),
    };

    /// <summary>
    /// Only "true" in any case, or exactly "1", is true; "yes", "on", " 1" and "" are false.
    /// </summary>
    private static bool ParseString(string? s) => s is not null
        && (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1");

    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => ReadValue(ref reader);

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
        => writer.WriteBooleanValue(value);
}

/// <summary>Nullable variant of <see cref="FlexibleBoolConverter"/>: JSON null stays null.</summary>
public class NullableFlexibleBoolConverter : JsonConverter<bool?>
{
    public override bool? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType == JsonTokenType.Null ? null : FlexibleBoolConverter.ReadValue(ref reader);

    public override void Write(Utf8JsonWriter writer, bool? value, JsonSerializerOptions options)
    {
        if (value is null) writer.WriteNullValue();
        else writer.WriteBooleanValue(value.Value);
    }
}

/// <summary>Decimal that may arrive as a JSON number or a numeric string.</summary>
public class FlexibleDecimalConverter : JsonConverter<decimal>
{
    /// <summary>
    /// The string branch never throws; any unparseable text and null both collapse to 0m.
    /// </summary>
    public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType switch
        {
            JsonTokenType.Number => reader.GetDecimal(),
            JsonTokenType.String => decimal.TryParse(reader.GetString(),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m,
            JsonTokenType.Null => 0m,
            _ => throw new JsonException($"Cannot convert {reader.TokenType} to decimal."),
        };

    public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options)
        => writer.WriteNumberValue(value);
}

/// <summary>Nullable variant of <see cref="FlexibleDecimalConverter"/> — decimal?
/// needs its own registration.</summary>
public class NullableFlexibleDecimalConverter : JsonConverter<decimal?>
{
    public override decimal? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType switch
        {
            JsonTokenType.Null => null,
            JsonTokenType.Number => reader.GetDecimal(),
            JsonTokenType.String => decimal.TryParse(reader.GetString(),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null,
            _ => throw new JsonException($"Cannot convert {reader.TokenType} to decimal?."),
        };

    public override void Write(Utf8JsonWriter writer, decimal? value, JsonSerializerOptions options)
    {
        if (value is null) writer.WriteNullValue();
        else writer.WriteNumberValue(value.Value);
    }
}

/// <summary>
/// DateTime read from ISO-8601 strings (with or without an offset); the kind is kept as
/// written. A non-nullable date has no value for JSON null, so null fails the payload.
/// </summary>
public class FlexibleDateTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            throw new JsonException("Cannot convert null to DateTime.");
        return DateTime.Parse(reader.GetString()!, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind);
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString("O"));
}

/// <summary>
/// Nullable DateTime read from ISO-8601 strings (with or without an
/// offset); the kind is kept as written. Null or empty strings give null.
/// </summary>
public class NullableFlexibleDateTimeConverter : JsonConverter<DateTime?>
{
    public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        var raw = reader.GetString();
        // An empty string is null instead of a parse error; any other non-ISO text throws
        // FormatException.
        if (string.IsNullOrEmpty(raw)) return null;
        return DateTime.Parse(raw, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind);
    }

    public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
    {
        if (value is null) writer.WriteNullValue();
        else writer.WriteStringValue(value.Value.ToString("O"));
    }
}
