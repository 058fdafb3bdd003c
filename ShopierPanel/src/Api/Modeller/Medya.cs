/*
 * Holds one image or video tied to a product or variant. Yerlesim is a plain int, so a missing
 * placement reads as 0.
 */
using Newtonsoft.Json;

namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// Urune veya varyanta bagli gorsel ya da video
    /// </summary>
    public class Medya
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("type")]
        public string Tip { get; set; } // "image" ya da "video"

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("placement")]
        public int Yerlesim { get; set; }
    }
}
