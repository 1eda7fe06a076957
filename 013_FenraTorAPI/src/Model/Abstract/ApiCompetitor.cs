// Base of the competitor entries of an event: start number (CNR), event id and the service's identifier.
namespace FenraTor.API.Model.Abstract;

public abstract class ApiCompetitor
{
	public int Number { get; set; }
	public int Event { get; set; }
	public string Identifier { get; set; }
}
