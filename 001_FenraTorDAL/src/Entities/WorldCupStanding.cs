/*
 * Base World Cup standing holding rank, status, point total and optional prize money on top of
 * creation timestamps. CompareTo orders standings by Rank, then Status, then TotalPoints, and the
 * comparison operators are built on its result. As a result, sorting a list of standings puts the
 * best one first.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;
using FenraTor.DAL.Abstract;

namespace FenraTor.DAL.Entities
{
    public abstract class WorldCupStanding : TimeStampedEntity, IComparable<WorldCupStanding>
    {
        public int WorldCupStandingId { get; set; }

        /// <summary>
        /// null if result is not available yet
        /// </summary>
        public int? Rank { get; set; }

        /// <summary>
        /// null if result is not available yet
        /// </summary>
        public ResultStatus? Status { get; set; }

        public int TotalPoints { get; set; }

        public decimal? PrizeMoney { get; set; }

        /// <summary>
        /// Maps the identity key and stores PrizeMoney as an optional decimal with 12 digits, 2
        /// after the point.
        /// </summary>
        internal class Configuration : EntityTypeConfiguration<WorldCupStanding>
        {
            public Configuration()
            {
                // Primary Key
                HasKey(x => x.WorldCupStandingId);
                Property(x => x.WorldCupStandingId)
                    .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);

                // Prize Money Currency
                Property(x => x.PrizeMoney)
                    .HasPrecision(12, 2)
                    .IsOptional();
            }
        }

        /// <summary>
        /// Returns only -1, 0 or 1, and a null other sorts after this one. When either Rank is
        /// null, both lifted comparisons are false and Status decides: Rank 3 against 5 gives -1,
        /// but null against 2 falls through to status.
        /// </summary>
        public int CompareTo(WorldCupStanding? other)
        {
            if (other == null)
            {
                return -1;
            }

            // 1. Compare Ranks (Nullable)
            // DNFers and Disqualified will (or should) have null values, and end up at the end
            if (Rank < other.Rank)
            {
                return -1;
            }
            else if (Rank > other.Rank)
            {
                return 1;
            }

            // 2. Compare Status
            if (Status.HasValue)
            {
                // A standing with a status sorts before one without.
                if (!other.Status.HasValue)
                {
                    return -1;
                }
            }
            else
            {
                if (other.Status.HasValue)
                {
                    return 1;
                }
            }

            if (Status.HasValue)
            {
                if (other.Status.HasValue)
                {
                    // With both statuses set, lower enum values come first, so Finished precedes
                    // DidNotFinish.
                    if (Status.Value > other.Status.Value)
                    {
                        return 1;
                    }
                    else if (Status.Value < other.Status.Value)
                    {
                        return -1;
                    }
                }
            }

            // 3. Total Points (higher is better)
            if (TotalPoints < other.TotalPoints)
            {
                // Higher points sort first, so 80 points against 95 returns 1.
                return 1;
            }
            else
            {
                if (TotalPoints > other.TotalPoints)
                {
                    return -1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Because operators follow CompareTo, a &gt; b means a sorts after b, that is, a is the
        /// weaker standing.
        /// </summary>
        public static bool operator >(WorldCupStanding operand1, WorldCupStanding operand2)
            => operand1.CompareTo(operand2) == 1;

        public static bool operator <(WorldCupStanding operand1, WorldCupStanding operand2)
            => operand1.CompareTo(operand2) == -1;

        public static bool operator >=(WorldCupStanding operand1, WorldCupStanding operand2)
            => operand1.CompareTo(operand2) >= 0;

        public static bool operator <=(WorldCupStanding operand1, WorldCupStanding operand2)
            => operand1.CompareTo(operand2) <= 0;
    }
}
