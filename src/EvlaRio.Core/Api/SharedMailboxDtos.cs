using Newtonsoft.Json;

namespace EvlaRio.Core.Api
{
    // Ein freigegebenes Postfach: seine Adresse und der angezeigte Name.
    public sealed class SharedMailbox
    {
        [JsonProperty("address")]
        public string Address { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        // Der Name in der Anzeige: bevorzugt, mit Klammer die Adresse dahinter.
        public string Display
        {
            // A blank name, or one identical to the address, shows just the address. Otherwise it
            // gives "Name <address>". Case matters in the comparison.
            get { return string.IsNullOrWhiteSpace(Name) || Name == Address ? Address : Name + " <" + Address + ">"; }
        }
    }
}
