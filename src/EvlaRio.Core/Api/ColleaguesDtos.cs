using Newtonsoft.Json;

namespace EvlaRio.Core.Api
{
    // Eine Kollegin/ein Kollege: Adresse, Name und Art des Eintrags.
    public sealed class Colleague
    {
        [JsonProperty("address")]
        public string Address { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        // Der Name in der Anzeige: bevorzugt, mit Klammer die Adresse dahinter.
        public string Display
        {
            get { return string.IsNullOrWhiteSpace(Name) || Name == Address ? Address : Name + " <" + Address + ">"; }
        }
    }
}
