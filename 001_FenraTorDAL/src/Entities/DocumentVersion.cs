/*
 * Records a numbered version of a document of some type that belongs to a competition, with the
 * type kept as text in the DocumentType column. DocumentType converts between that text and the
 * DocumentTypes enum, and a null or unrecognized stored value reads as Generic.
 */
using FenraTor.DAL.Abstract;
using System;
using System.Data.Entity.Infrastructure.Annotations;
using System.Data.Entity.ModelConfiguration;

namespace FenraTor.DAL.Entities;

public class DocumentVersion : TimeStampedEntity
{
    public int DocumentVersionId { get; set; }
    public int CompetitionId { get; set; }
    public DocumentTypes DocumentType
    {
        get
        {
            if (Enum.TryParse<DocumentTypes>(DocumentTypeDbValue, out DocumentTypes type))
                return type;
            return DocumentTypes.Generic;
        }
        set
        {
            DocumentTypeDbValue = value.ToString();
        }
    }
    public string? DocumentTypeDbValue { get; private set; }

    public int Version { get; set; }
    public virtual Competition? Competition { get; set; }

    internal class Configuration : EntityTypeConfiguration<DocumentVersion>
    {
        public Configuration()
        {
            // Each version requires a competition and is deleted with it; the competition has no
            // navigation back to its versions.
            HasRequired(m => m.Competition)
                .WithMany()
                .HasForeignKey(m => m.CompetitionId).WillCascadeOnDelete(true);
            Property(m => m.DocumentTypeDbValue).HasColumnName("DocumentType");
            Ignore(m => m.DocumentType);
        }
    }

}
