/*
 * Holds a product category. ToString returns the title, so a category appears by its name wherever
 * it is turned into text.
 */
using Newtonsoft.Json;

namespace ShopierPanel.Api.Modeller
{
    public class Kategori
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Baslik { get; set; }

        [JsonProperty("placement")]
        public int Yerlesim { get; set; }

        public override string ToString() => Baslik;
    }
}
