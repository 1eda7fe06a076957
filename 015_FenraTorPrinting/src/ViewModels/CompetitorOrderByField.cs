namespace FenraTor.Printing.ViewModels
{
    /// <summary>
    /// Define the fields for the competitors order
    /// </summary>
    public enum CompetitorOrderByField {Nr, FirstName, LastName, Country, BirthDate}
}
