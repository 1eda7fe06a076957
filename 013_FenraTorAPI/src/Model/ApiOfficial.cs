/*
 * An official stored as a person record; IsuId is neither read from nor written to JSON.
 */
using Newtonsoft.Json;
using FenraTor.API.Model.Abstract;

namespace FenraTor.API.Model
{
    public class ApiOfficial : ApiPerson
    {
        [JsonIgnore]
        public int? IsuId { get; set; }
    }
}
