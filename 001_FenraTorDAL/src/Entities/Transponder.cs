/*
 * Models a timing transponder keyed by a four-character id of three digits plus L or R, with a
 * separate unique code. Number and Position parse the id with the same regex on every read.
 * CompareTo uses them to order transponders by number, with R before L on the same number. The
 * nested configuration makes the id a fixed-length key and puts a unique index on the code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using System.Data.Entity.Infrastructure.Annotations;
using System.Text.RegularExpressions;

namespace FenraTor.DAL.Entities
{
    public class Transponder : IComparable<Transponder>, IEqualityComparer<Transponder>
    {
        public const string TransponderIdRegex = @"^(\d{3})([LR])$";
        public const string TransponderCodeRegex = @"^([A-Z][A-Z]-\d{5})$";

        public string TransponderId { get; set; }
        public string Code { get; set; }

        public int? Number
        {
            get
            {
                // Regex.Match throws on a null TransponderId; an id like "012L" yields 12, while
                // an id that does not match the pattern yields null.
                var match = Regex.Match(TransponderId, TransponderIdRegex);
                return match.Success ? Convert.ToInt32(match.Groups[1].Value) : (int?)null;
            }
        }

        public string Position
        {
            get
            {
                var match = Regex.Match(TransponderId, TransponderIdRegex);
                return !match.Success ? null : match.Groups[2].Value;
            }
        }

        public int CompareTo(Transponder other)
        {
            // The one-argument Equals is the inherited reference check, so only the very same
            // instance returns 0 here. For "012R" against "012L" the numbers tie and R gives -1;
            // for "005L" against "012R", 5 is not greater than 12, so the result is -1.
            if (other.Equals(this))
                return 0;
            if (Number == other.Number)
            {
                return Position == other.Position ? 0 : Position == "R" && other.Position == "L" ? -1 : 1;
            }
            return Number > other.Number ? 1 : -1;
        }

        public bool Equals(Transponder x, Transponder y)
        {
            // Two transponders count as equal when both Code and TransponderId match.
            return x.Code == y.Code && x.TransponderId == y.TransponderId;
        }

        public int GetHashCode(Transponder transponder)
        {
            return (transponder.Code + transponder.TransponderId).GetHashCode();
        }

        internal class Configuration : EntityTypeConfiguration<Transponder>
        {
            public Configuration()
            {
                HasKey(x => x.TransponderId);
                Property(x => x.TransponderId).HasMaxLength(4).IsFixedLength();
                Property(x => x.Code).HasMaxLength(10).IsRequired();
                Property(x => x.Code).HasColumnAnnotation("Index", new IndexAnnotation(new IndexAttribute("IX_Code") { IsUnique = true }));
            }
        }

        public override string ToString()
        {
            return TransponderId;
        }
    }
}
