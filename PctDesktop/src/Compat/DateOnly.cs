/*
 * Provides a calendar-day type, a time-of-day type and a JSON converter for the day type. DateOnly
 * stores whole days counted from DateTime's first day and rebuilds a DateTime from that count for
 * every calendar member, so comparison, equality and hashing are plain integer operations.
 * TimeOnly stores ticks since midnight. DateOnlyJsonConverter reads and writes the "yyyy-MM-dd"
 * form through TryParseExact and ToDateTime.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

/// <summary>
/// net48 has no DateOnly: a calendar day, with only the members the desktop code and the deadline
/// engine call. Stored in JSON as "yyyy-MM-dd".
/// </summary>
[JsonConverter(typeof(DateOnlyJsonConverter))]
public readonly struct DateOnly : IComparable<DateOnly>, IComparable, IEquatable<DateOnly>
{
    /// <summary>
    /// Day number from DateTime.MinValue; default(DateOnly) is day 0, the same as MinValue.
    /// </summary>
    private readonly int _giorno;

    private DateOnly(int giorno) => _giorno = giorno;

    /// <summary>
    /// The DateTime constructor validates the parts, so an impossible month or day throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public DateOnly(int year, int month, int day) : this(Numero(new DateTime(year, month, day))) { }

    public static DateOnly MinValue => new(0);
    public static DateOnly MaxValue => FromDateTime(DateTime.MaxValue);

    public int Year => Data.Year;
    public int Month => Data.Month;
    public int Day => Data.Day;
    public DayOfWeek DayOfWeek => Data.DayOfWeek;

    /// <summary>
    /// Rebuilds midnight of the stored day: _giorno 1 gives 864,000,000,000 ticks, one day after
    /// day 0.
    /// </summary>
    private DateTime Data => new(_giorno * TimeSpan.TicksPerDay);

    /// <summary>
    /// Date drops the time before dividing; the quotient fits an int because DateTime spans about
    /// 3.65 million days.
    /// </summary>
    private static int Numero(DateTime data) => (int)(data.Date.Ticks / TimeSpan.TicksPerDay);

    public static DateOnly FromDateTime(DateTime dateTime) => new(Numero(dateTime));

    public DateTime ToDateTime(TimeOnly time) => Data.Add(time.ToTimeSpan());

    /// <summary>
    /// The sum is not checked; a day outside DateTime's range throws only when Data later builds
    /// the DateTime.
    /// </summary>
    public DateOnly AddDays(int value) => new(_giorno + value);

    /// <summary>As DateTime.AddMonths: a missing day becomes the last day of the month.</summary>
    public DateOnly AddMonths(int months) => FromDateTime(Data.AddMonths(months));

    /// <summary>The format is read with the invariant culture, so "/" is always a slash.</summary>
    public static bool TryParseExact(string? s, string format, out DateOnly result)
    {
        // Any time that the format accepts is dropped by FromDateTime, and a null string fails
        // instead of throwing.
        var ok = DateTime.TryParseExact(s, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var data);
        result = ok ? FromDateTime(data) : default;
        return ok;
    }

    /// <summary>
    /// "d" uses the current culture's short date pattern.
    /// </summary>
    public override string ToString() => Data.ToString("d");
    public string ToString(string? format) => Data.ToString(format);

    public int CompareTo(DateOnly other) => _giorno.CompareTo(other._giorno);
    /// <summary>
    /// Null sorts before every value, and an object of another type throws.
    /// </summary>
    public int CompareTo(object? obj) => obj is DateOnly altra ? CompareTo(altra) : obj is null ? 1 : throw new ArgumentException(nameof(obj));
    public bool Equals(DateOnly other) => _giorno == other._giorno;
    public override bool Equals(object? obj) => obj is DateOnly altra && Equals(altra);
    public override int GetHashCode() => _giorno;

    public static bool operator ==(DateOnly a, DateOnly b) => a._giorno == b._giorno;
    public static bool operator !=(DateOnly a, DateOnly b) => a._giorno != b._giorno;
    public static bool operator <(DateOnly a, DateOnly b) => a._giorno < b._giorno;
    public static bool operator >(DateOnly a, DateOnly b) => a._giorno > b._giorno;
    public static bool operator <=(DateOnly a, DateOnly b) => a._giorno <= b._giorno;
    public static bool operator >=(DateOnly a, DateOnly b) => a._giorno >= b._giorno;
}

/// <summary>net48 has no TimeOnly: a time of day, with only the members the desktop code calls.</summary>
public readonly struct TimeOnly : IEquatable<TimeOnly>
{
    /// <summary>
    /// Ticks since midnight, taken from TimeOfDay.
    /// </summary>
    private readonly long _ticks;

    private TimeOnly(long ticks) => _ticks = ticks;

    public static TimeOnly MinValue => new(0);

    public static TimeOnly FromDateTime(DateTime dateTime) => new(dateTime.TimeOfDay.Ticks);

    public TimeSpan ToTimeSpan() => new(_ticks);

    public bool Equals(TimeOnly other) => _ticks == other._ticks;
    public override bool Equals(object? obj) => obj is TimeOnly altra && Equals(altra);
    public override int GetHashCode() => _ticks.GetHashCode();
    /// <summary>
    /// Formats on day 0 with the current culture's short time pattern.
    /// </summary>
    public override string ToString() => new DateTime(_ticks).ToString("t");
}

/// <summary>System.Text.Json 8 on net48 has no DateOnly converter: "yyyy-MM-dd".</summary>
public sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
    /// <summary>
    /// A null or malformed string becomes a JsonException carrying the text.
    /// </summary>
    public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        DateOnly.TryParseExact(reader.GetString(), "yyyy-MM-dd", out var data)
            ? data
            : throw new JsonException("Data non valida: " + reader.GetString());

    /// <summary>
    /// The invariant culture keeps '-' as the separator whatever the current culture is.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToDateTime(TimeOnly.MinValue).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
}
