/*
 * A skater person record with an active flag, IOC code and photo reference.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using FenraTor.API.Model.Abstract;

namespace FenraTor.API.Model
{
    public class ApiSkater : ApiPerson
    {
        public bool IsActive { get; set; }
        public string IocCode { get; set; }
        public string Photo { get; set; }

        [JsonIgnore]
        public bool IsValidIocCode => IocCodeRegex.IsMatch(IocCode);
        [JsonIgnore]
        public readonly Regex IocCodeRegex = new Regex(@"(SS)(\w{3})(1|2)([012][0-9]|3[01])(0[1-9]|1[012])(19\d{2}|20\d{2})(\d{2})");
    }
}
