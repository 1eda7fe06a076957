// Base of skaters and officials; the date of birth is day-only text and may be missing.
using System;
using Newtonsoft.Json;
using FenraTor.API.Support.Converters;

namespace FenraTor.API.Model.Abstract;

public abstract class ApiPerson
{
	public int Id { get; set; }
	public string FirstName { get; set; }
	public string LastName { get; set; }
	public string Country { get; set; }
	public string Gender { get; set; }
	[JsonConverter(typeof(JsonDateConverter))]
	public DateTime? DateOfBirth { get; set; }
}
