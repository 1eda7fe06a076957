/*
 * One photo-finish entry: an id plus an optional photo reference, rank, status, time, competitor
 * and team.
 */
namespace FenraTor.API.Model;

public class ApiPhotoFinishResult
{
    public int Id { get; set; }
    public string? FinishPhoto { get; set; }
    public int? Rank { get; set; }
    public int? Status { get; set; }
    public decimal? Time { get; set; }
    public string? Competitor { get; set; }
    public string? Team { get; set; }
}
