/*
 * Plain data holder pairing an ScgId with a title and an active flag.
 */
namespace FenraTor.ImportExport.Support
{
    public class ScgEvent
    {
        public int ScgId { get; set; }
        public string Title { get; set; }
        public bool Active { get; set; }
    }
}
