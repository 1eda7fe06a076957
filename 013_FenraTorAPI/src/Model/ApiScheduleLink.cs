/*
 * A link attached to a schedule item, carrying type, url, title, identifier, publish flag and its
 * display order. ToString puts the order first.
 */
namespace FenraTor.API.Model
{
    public class ApiScheduleLink
    {
        public int Id { get; set; }
        public string Type { get; set; }
        public string Url { get; set; }
        public string Title { get; set; }
        public string Identifier { get; set; }
        public bool IsPublished { get; set; }
        public int Order { get; set; }

        public override string ToString()
        {
            return $"{Order}: {Type} - {Title}";
        }
    }
}
