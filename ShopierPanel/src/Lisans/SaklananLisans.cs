/*
 * Holds the stored form of the license as JSON: the license payload as base64 text with its
 * signature, two tokens, the last verification time and the furthest-ahead server time recorded.
 */
using System;
using Newtonsoft.Json;

namespace ShopierPanel.Lisans
{
    public class SaklananLisans
    {
        [JsonProperty("lisans")]
        public string LisansBase64 { get; set; }

        [JsonProperty("imza")]
        public string Imza { get; set; }

        [JsonProperty("belirtec")]
        public string Belirtec { get; set; }

        [JsonProperty("yuklemeBelirteci")]
        public string YuklemeBelirteci { get; set; }

        [JsonProperty("sonDogrulama")]
        public DateTimeOffset? SonDogrulama { get; set; }

        [JsonProperty("enIleriSunucuZamani")]
        public DateTimeOffset? EnIleriSunucuZamani { get; set; }
    }
}
