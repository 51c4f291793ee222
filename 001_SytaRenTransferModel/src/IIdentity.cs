/*
 * Contract for objects with a long Id, serialized by Newtonsoft.Json as "id".
 */
using Newtonsoft.Json;

namespace SytaRen.TransferModel
{
    public interface IIdentity
    {
        [JsonProperty(PropertyName = "id")]
        long Id { get; set; }
    }
}
