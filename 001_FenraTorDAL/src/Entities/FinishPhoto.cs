using FenraTor.DAL.Abstract;
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;

namespace FenraTor.DAL.Entities;

/// <summary>
/// Photo of the end of a competition
/// </summary>
/// <remarks>
/// An image taken by a line scanner so it can accurately determine the ordinal place of finishers.
/// </remarks>
public class FinishPhoto : TimeStampedEntity
{
    /// <summary>
    /// The unique identifier of the new instance
    /// </summary>
    public int FinishPhotoId { get; set; }

    /// <summary>
    /// An array of bytes, typically a JPEG image, of the photo taken by the line scanner
    /// </summary>
    public byte[]? Photo { get; set; }

    /// <summary>
    /// The associated clock finish
    /// </summary>
    public virtual ClockResult? ClockResult { get; set; }

    /// <summary>
    /// Maps the one-to-zero-or-one relation between a photo and its clock finish.
    /// </summary>
    internal class Configuration : EntityTypeConfiguration<FinishPhoto>
    {
        public Configuration()
        {
            // A photo cannot exist without its clock finish, while a clock finish may have no
            // photo; deleting the clock finish removes its photo.
            this.HasRequired(x => x.ClockResult).WithOptional(x => x.Photo).WillCascadeOnDelete();
        }
    }
}
