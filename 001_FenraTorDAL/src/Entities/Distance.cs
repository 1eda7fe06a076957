/*
 * Describes a skating race distance by a string id and derives its laps, length, type, display
 * names and external id from a static lookup table keyed by that id. Only DistanceId is persisted,
 * as the column Distance through the nested configuration. Laps, TotalDistance and DistanceType
 * read the Distances table on each access, so an id missing from it throws KeyNotFoundException
 * there. StartDistance and LapDistance turn a total length into the distance at each lap line
 * using the 400 m lap. Equality and hashing follow the id, and sorting uses metres when both sides
 * have a length, otherwise the id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using System.Globalization;
using System.Linq;
using System.Resources;
using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities;

/// <summary>
/// Mapped as a complex type, so its column is stored inline in the owning entity's table rather
/// than in a table of its own.
/// </summary>
[ComplexType]
public class Distance : IComparable<Distance>, IComparable
{
    /// <summary>
    /// Ids whose table entries are individual distances; the number in each id equals its
    /// TotalDistance.
    /// </summary>
    public const string ID_100 = "ID_100";
    public const string ID_300 = "ID_300";
    public const string ID_500 = "ID_500";
    public const string ID_1000 = "ID_1000";
    public const string ID_1500 = "ID_1500";
    public const string ID_2500 = "ID_2500";
    public const string ID_3000 = "ID_3000";
    public const string ID_5000 = "ID_5000";
    public const string ID_10000 = "ID_10000";

    /// <summary>
    /// Ids of MassStart entries; these have no TotalDistance, so length-based members return null
    /// or 0 for them.
    /// </summary>
    public const string MS_16LAPS = "MS_16LAPS";
    public const string MS_10LAPS = "MS_10LAPS";
    public const string MS_3LAPS = "MS_3LAPS";
    public const string MS_ELIM = "MS_ELIM";

    /// <summary>
    /// TeamPursuit, TeamSprint and TeamRelay ids each carry a fixed TotalDistance that is not a
    /// multiple of 400, such as 3099 for TP_8LAPS.
    /// </summary>
    public const string TP_8LAPS = "TP_8LAPS";
    public const string TP_6LAPS = "TP_6LAPS";

    public const string TS_3LAPS = "TS_3LAPS";

    public const string TR_7LAPS = "TR_7LAPS";

    /// <summary>
    /// Lap length in metres used by StartDistance and LapDistance.
    /// </summary>
    public const int FullLapLength = 400;    

    /// <summary>
    /// EF needs a parameterless constructor; the id defaults to ID_500 until a stored or assigned
    /// id replaces it.
    /// </summary>
    public Distance()
    {
        DistanceId = ID_500;
    }

    /// <summary>
    /// The id is not checked here; an id outside the Distances table fails only later, when Laps,
    /// TotalDistance or DistanceType is read.
    /// </summary>
    public Distance(string distanceId)
    {
        DistanceId = distanceId;
    }

    public string DistanceId { get; private set; }

    public string Name
    {
        get
        {
            // Looks up a key of the form Distance_ID_500_Name in the current UI culture.
            return ResourceManager.GetString("Distance_" + DistanceId + "_Name")!;
        }
    }

    /// <summary>
    /// Null for every mass start id and set for all other entries.
    /// </summary>
    public int? TotalDistance {
        get 
        { 
            return Distances[DistanceId].TotalDistance;
        }
    }

    public int Laps
    {
        get
        {
            return Distances[DistanceId].Laps;
        }
    }

    public DistanceType DistanceType
    {
        get
        {
            return Distances[DistanceId].DistanceType;
        }
    }

    public string ShortName
    {
        get
        {
            // Individual distances show their metres, so ID_1500 gives 1500m; every other type
            // falls back to the localized Name.
            if (DistanceType == DistanceType.IndividualDistance)
                return $"{TotalDistance}m";
            return Name;
        }
    }

    public string ApiId
    {
        get
        {
            // MS_ELIM shares DistanceType MassStart and 16 laps with MS_16LAPS, so without this
            // early return it would also map to MS_16_LAPS.
            if (DistanceId == Distance.MS_ELIM)
                return MS_ELIM;
            // Other ids are rebuilt from type and lap count with an underscore before LAPS, so
            // MS_16LAPS becomes MS_16_LAPS and TP_6LAPS becomes TP_6_LAPS; individual distances
            // keep their id unchanged.
            switch (DistanceType)
            {
                case DistanceType.TeamSprint:
                    return $"TS_{Laps}_LAPS";
                case DistanceType.TeamPursuit:
                    return $"TP_{Laps}_LAPS";
                case DistanceType.MassStart:
                    return $"MS_{Laps}_LAPS";
                case DistanceType.TeamRelay:
                    return $"TR_{Laps}_LAPS";
                default:
                    return DistanceId;
            }
        }
    }

    #region Distance Properties

    /// <summary>
    /// One row of the Distances table.
    /// </summary>
    private struct DistanceProperty
    {
        public int? TotalDistance;
        public int Laps;
        public DistanceType DistanceType;
    }

    /// <summary>
    /// Shared by Name and ToString(language) to read localized distance names.
    /// </summary>
    private static readonly ResourceManager ResourceManager = new ResourceManager(typeof(Strings));

    /// <summary>
    /// Fixed table behind Laps, TotalDistance and DistanceType, and the source of All(). For every
    /// entry with a length, LapDistance(Laps - 1, TotalDistance) equals TotalDistance: ID_1500 has
    /// 300 m before 3 full laps (3 * 400 + 300 = 1500), and TP_8LAPS has 299 m before 7 (7 * 400 +
    /// 299 = 3099).
    /// </summary>
    private static readonly Dictionary<string, DistanceProperty> Distances = new Dictionary<string, DistanceProperty>
    {
        {ID_100,
            new DistanceProperty {
                Laps = 1,
                TotalDistance = 100,
                DistanceType = DistanceType.IndividualDistance
            }
        },
        {ID_300,
            new DistanceProperty {
                Laps = 1,
                TotalDistance = 300,
                DistanceType = DistanceType.IndividualDistance
            }
        },
        {ID_500,
            new DistanceProperty {
                Laps = 2,
                TotalDistance = 500,
                DistanceType = DistanceType.IndividualDistance
            }
        },
        {ID_1000,
            new DistanceProperty {
                Laps = 3,
                TotalDistance = 1000,
                DistanceType = DistanceType.IndividualDistance
            }
        },
        {ID_1500,
            new DistanceProperty {
                Laps = 4,
                TotalDistance = 1500,
                DistanceType = DistanceType.IndividualDistance
            }
        },
        {ID_2500,
            new DistanceProperty {
                Laps = 7,
                TotalDistance = 2500,
                DistanceType = DistanceType.IndividualDistance
            }
        },
        {ID_3000,
            new DistanceProperty {
                Laps = 8,
                TotalDistance = 3000,
                DistanceType = DistanceType.IndividualDistance
            }
        },
        {ID_5000,
            new DistanceProperty {
                Laps = 13,
                TotalDistance = 5000,
                DistanceType = DistanceType.IndividualDistance
            }
        },
        {ID_10000,
            new DistanceProperty {
                Laps = 25,
                TotalDistance = 10000,
                DistanceType = DistanceType.IndividualDistance
            }
        },
        {MS_16LAPS,
            new DistanceProperty {
                Laps = 16,
                TotalDistance = null,
                DistanceType = DistanceType.MassStart
            }
        },
        {MS_10LAPS,
            new DistanceProperty {
                Laps = 10,
                TotalDistance = null,
                DistanceType = DistanceType.MassStart
            }
        },
        {MS_3LAPS,
            new DistanceProperty {
                Laps = 3,
                TotalDistance = null,
                DistanceType = DistanceType.MassStart
            }
        },
        {MS_ELIM,
            new DistanceProperty {
                Laps = 16,
                TotalDistance = null,
                DistanceType = DistanceType.MassStart
            }
        },
        {TP_8LAPS,
            new DistanceProperty {
                Laps = 8,
                TotalDistance = 3099,
                DistanceType = DistanceType.TeamPursuit
            }
        },
        {TP_6LAPS,
            new DistanceProperty {
                Laps = 6,
                TotalDistance = 2324,
                DistanceType = DistanceType.TeamPursuit
            }
        },
        {TS_3LAPS,
            new DistanceProperty {
                Laps = 3,
                TotalDistance = 1162,
                DistanceType = DistanceType.TeamSprint
            }
        },
        {TR_7LAPS,
            new DistanceProperty {
                Laps = 7,
                TotalDistance = 2424,
                DistanceType = DistanceType.TeamRelay
            }
        },
    };

    #endregion

    #region SprintPoints

    /// <summary>
    /// Sprint points keyed by id: intermediate sprints (laps 4, 8 and 12 of 16; laps 4 and 7 of 10)
    /// pay 3, 2 and 1 to the first three, and the final lap pays the first six, from 60 down to 3
    /// over 16 laps and from 30 down to 1 over 10. MS_3LAPS and MS_ELIM have no entry.
    /// </summary>
    private static readonly Dictionary<string, List<SprintPointsAssignment>> SprintPointsDictionary = new()
    {
        { Distance.MS_16LAPS, new List<SprintPointsAssignment>
        {
            new SprintPointsAssignment{ Lap = 4, Rank = 1, Points = 3 },
            new SprintPointsAssignment{ Lap = 4, Rank = 2, Points = 2 },
            new SprintPointsAssignment{ Lap = 4, Rank = 3, Points = 1 },

            new SprintPointsAssignment{ Lap = 8, Rank = 1, Points = 3 },
            new SprintPointsAssignment{ Lap = 8, Rank = 2, Points = 2 },
            new SprintPointsAssignment{ Lap = 8, Rank = 3, Points = 1 },

            new SprintPointsAssignment{ Lap = 12, Rank = 1, Points = 3 },
            new SprintPointsAssignment{ Lap = 12, Rank = 2, Points = 2 },
            new SprintPointsAssignment{ Lap = 12, Rank = 3, Points = 1 },

            new SprintPointsAssignment{ Lap = 16, Rank = 1, Points = 60 },
            new SprintPointsAssignment{ Lap = 16, Rank = 2, Points = 40 },
            new SprintPointsAssignment{ Lap = 16, Rank = 3, Points = 20 },
            new SprintPointsAssignment{ Lap = 16, Rank = 4, Points = 10 },
            new SprintPointsAssignment{ Lap = 16, Rank = 5, Points = 6 },
            new SprintPointsAssignment{ Lap = 16, Rank = 6, Points = 3 },
        }},
        { Distance.MS_10LAPS, new List<SprintPointsAssignment>
        {
            new SprintPointsAssignment{ Lap = 4, Rank = 1, Points = 3 },
            new SprintPointsAssignment{ Lap = 4, Rank = 2, Points = 2 },
            new SprintPointsAssignment{ Lap = 4, Rank = 3, Points = 1 },

            new SprintPointsAssignment{ Lap = 7, Rank = 1, Points = 3 },
            new SprintPointsAssignment{ Lap = 7, Rank = 2, Points = 2 },
            new SprintPointsAssignment{ Lap = 7, Rank = 3, Points = 1 },

            new SprintPointsAssignment{ Lap = 10, Rank = 1, Points = 30 },
            new SprintPointsAssignment{ Lap = 10, Rank = 2, Points = 20 },
            new SprintPointsAssignment{ Lap = 10, Rank = 3, Points = 10 },
            new SprintPointsAssignment{ Lap = 10, Rank = 4, Points = 4 },
            new SprintPointsAssignment{ Lap = 10, Rank = 5, Points = 2 },
            new SprintPointsAssignment{ Lap = 10, Rank = 6, Points = 1 },
        }}
    };

    /// <summary>
    /// One row of a sprint table: the points given at a lap to the skater in a rank.
    /// </summary>
    public class SprintPointsAssignment
    {
        public int Lap;
        public int Rank;
        public int Points;
    }

    /// <summary>
    /// Returns the shared static list for the id, so changes made to it are seen by every Distance
    /// with that id; ids without a table get a new empty list on each call.
    /// </summary>
    public List<SprintPointsAssignment> SprintPoints()
    {
        if (!SprintPointsDictionary.TryGetValue(DistanceId, out List<SprintPointsAssignment>? assignments))
            return new List<SprintPointsAssignment>();
        return assignments;
    }

    #endregion

    /// <summary>
    /// Uses the localized Name, so the result changes with the current UI culture.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }

    public string ToString(string language)
    {
        // Same key as Name but in the named culture, such as "en"; new CultureInfo throws
        // CultureNotFoundException for an unknown culture name.
        return ResourceManager.GetString("Distance_" + DistanceId + "_Name", culture: new CultureInfo(language))!;
    }

    /// <summary>
    /// Length of the opening part before the full laps: distance mod 400, or a whole 400 when the
    /// remainder is zero or negative. 500 gives 100, 10000 gives 400 rather than 0, and -100 gives
    /// 400.
    /// </summary>
    public static int StartDistance(int distance)
    {
        if (distance % Distance.FullLapLength <= 0)
            return Distance.FullLapLength;
        return distance % Distance.FullLapLength;
    }

    /// <summary>
    /// Distance covered at the lap line after `lap` full laps: lap * 400 plus the opening part,
    /// floored at 0. For 1500, lap 0 gives 300, lap 3 gives 1500 and lap -1 gives 0.
    /// </summary>
    public static int LapDistance(int lap, int distance)
    {
        int d = lap * Distance.FullLapLength + StartDistance(distance);
        if (d < 0) d = 0;
        return d;
    }

    /// <summary>
    /// Returns 0 for mass starts, which have no TotalDistance.
    /// </summary>
    public int LapDistance(int lap)
    {
        if (!TotalDistance.HasValue)
            return 0;
        return LapDistance(lap, TotalDistance.Value);
    }

    /// <summary>
    /// Builds a fresh Distance for each id in the table; the list is materialized, so enumerating
    /// the result again does not create new instances.
    /// </summary>
    public static IEnumerable<Distance> All()
    {
        return Distances.Keys.Select(id => new Distance(id)).ToList();
    }

    /// <summary>
    /// Two distances are equal when their ids match ordinally and case-sensitively; GetHashCode
    /// hashes the same id, so equal distances hash alike.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is not Distance other) 
            return false;
        return DistanceId == other.DistanceId;
    }

    protected bool Equals(Distance other)
    {
        return string.Equals(DistanceId, other.DistanceId);
    }

    public override int GetHashCode()
    {
        return DistanceId?.GetHashCode() ?? 0;
    }

    /// <summary>
    /// Accepts a Distance, an int of metres compared with TotalDistance, or a string compared
    /// ordinally with the id; null sorts first. An int against a distance with no TotalDistance, or
    /// any other type, reaches the ArgumentException.
    /// </summary>
    public int CompareTo(object? obj)
    {
        if (obj == null)
            return 1;
        if (obj is Distance distance)
            return CompareTo(distance);
        if (obj is int i)
        {
            if (TotalDistance.HasValue)
                return TotalDistance.Value.CompareTo(i);
        }
        if (obj is string s)
        {
            return string.Compare(DistanceId, s, StringComparison.Ordinal);
        }
        throw new ArgumentException("Object is not a Distance");
    }

    /// <summary>
    /// Compares metres when both have a length, so ID_500 sorts before ID_1000 although its id is
    /// ordinally greater; otherwise, as for any mass start, it compares ids ordinally, so MS_10LAPS
    /// sorts before MS_16LAPS.
    /// </summary>
    public int CompareTo(Distance? other)
    {
        if (TotalDistance.HasValue && other!.TotalDistance.HasValue)
            return TotalDistance.Value.CompareTo(other.TotalDistance);
        return string.Compare(DistanceId, other!.DistanceId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Stores only the id, as a required column named Distance of at most 16 characters; the
    /// derived properties are excluded from the mapping.
    /// </summary>
    internal class Configuration : ComplexTypeConfiguration<Distance>
    {
        public Configuration()
        {
            Property(x => x.DistanceId).IsRequired().HasMaxLength(16);
            Property(x => x.DistanceId).HasColumnName("Distance");

            Ignore(x => x.Name);
            Ignore(x => x.TotalDistance);
            Ignore(x => x.Laps);
            Ignore(x => x.ShortName);
            Ignore(x => x.ApiId);
        }
    }

}
