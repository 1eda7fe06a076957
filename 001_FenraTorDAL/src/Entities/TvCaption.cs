/*
 * Stores a keyed text caption, optionally tied to an event; a composite unique index on EventId
 * and then Key lets each event hold a given key at most once.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using System.Data.Entity.Infrastructure.Annotations;

namespace FenraTor.DAL.Entities
{
    public class TvCaption
    {
        public int TvCaptionId { get; set; }
        public int? EventId { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public virtual Event Event { get; set; }

        internal class Configuration : EntityTypeConfiguration<TvCaption>
        {
            public Configuration()
            {
                Property(x => x.Key).IsRequired().HasMaxLength(50);
                Property(x => x.Value).HasMaxLength(250);
                HasOptional(x => x.Event).WithMany().HasForeignKey(x => x.EventId);
                // Both columns name the same index; the numbers 1 and 2 make EventId its first
                // column and Key its second.
                Property(x => x.EventId)
                    .HasColumnAnnotation("Index", new IndexAnnotation(new IndexAttribute("IX_TvCaption_EventId_Key", 1) { IsUnique = true }));
                Property(x => x.Key)
                    .HasColumnAnnotation("Index", new IndexAnnotation(new IndexAttribute("IX_TvCaption_EventId_Key", 2) { IsUnique = true }));
            }
        }
    }
}
