/*
 * Json.NET converter that reads DateTimeOffset values, nullable or not, from date tokens or from
 * strings in several ISO-like shapes, and writes them back with a numeric offset. Strings go first
 * to the framework parser. Only when that fails does the pattern rebuild a standard form, filling
 * a missing time with midnight and a missing offset with UTC.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace ShopierPanel.Api
{
    public class EsnekTarihCevirici : JsonConverter
    {
        /// <summary>
        /// Date, optional T, optional HH:mm with optional seconds and fraction, optional Z or a
        /// ±HHMM / ±HH:MM offset; anything else fails.
        /// </summary>
        private static readonly Regex Desen = new Regex(
            @"^(?<tarih>\d{4}-\d{2}-\d{2})T?(?<saat>\d{2}:\d{2}(?::\d{2})?(?:\.\d+)?)?(?<ofset>Z|[+-]\d{2}:?\d{2})?$",
            RegexOptions.Compiled);

        public override bool CanConvert(Type tip)
        {
            return tip == typeof(DateTimeOffset) || tip == typeof(DateTimeOffset?);
        }

        public override object ReadJson(JsonReader okuyucu, Type tip, object mevcutDeger, JsonSerializer seri)
        {
            if (okuyucu.TokenType == JsonToken.Null) return null;
            if (okuyucu.TokenType == JsonToken.Date)
            {
                if (okuyucu.Value is DateTimeOffset) return okuyucu.Value;
                // A DateTime gets its offset from its Kind, so a local or unspecified value takes
                // the machine's offset.
                if (okuyucu.Value is DateTime) return new DateTimeOffset((DateTime)okuyucu.Value);
                return null;
            }
            // Numbers and other tokens are turned into invariant text and passed to Coz, so
            // anything it cannot read becomes null rather than an error.
            return Coz(Convert.ToString(okuyucu.Value, CultureInfo.InvariantCulture));
        }

        public static DateTimeOffset? Coz(string ham)
        {
            if (string.IsNullOrWhiteSpace(ham)) return null;
            ham = ham.Trim();
            DateTimeOffset dogrudan;
            if (DateTimeOffset.TryParse(ham, CultureInfo.InvariantCulture, DateTimeStyles.None, out dogrudan))
                return dogrudan;

            Match m = Desen.Match(ham);
            if (!m.Success) return null;

            string tarih = m.Groups["tarih"].Value;
            string saat = m.Groups["saat"].Success ? m.Groups["saat"].Value : "00:00:00";
            string ofset = m.Groups["ofset"].Success ? m.Groups["ofset"].Value : "+00:00";
            // E.g. "14:05" becomes "14:05:00", and "+0300" becomes "+03:00".
            if (saat.Length == 5) saat = saat + ":00";
            if (ofset == "Z") ofset = "+00:00";
            else if (ofset.Length == 5) ofset = ofset.Substring(0, 3) + ":" + ofset.Substring(3);

            DateTimeOffset cozumlu;
            if (DateTimeOffset.TryParse(tarih + "T" + saat + ofset, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out cozumlu))
                return cozumlu;
            return null;
        }

        public override void WriteJson(JsonWriter yazici, object deger, JsonSerializer seri)
        {
            if (deger == null) { yazici.WriteNull(); return; }
            DateTimeOffset dto = (DateTimeOffset)deger;
            // Writes to the second with a colon offset; fractional seconds are dropped.
            yazici.WriteValue(dto.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture));
        }
    }
}
