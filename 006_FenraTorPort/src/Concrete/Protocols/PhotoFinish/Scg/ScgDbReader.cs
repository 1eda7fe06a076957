/*
 * Polls a SQL Server results database every three seconds and turns photo-finish rows into Passing
 * events. Initialize starts the timer, and each tick runs ReadScgDatabase on a thread-pool thread.
 * That method reads all rows with a positive round time for EventId, but raises Passing only for
 * rows modified later than the newest row seen on the previous tick. _lastModified carries that
 * watermark between ticks, and ReloadData resets it so the next tick replays every row. A tick
 * without a usable connection string fails and is logged as a warning.
 */
using Microsoft.Extensions.Logging;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Annotations;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace FenraTor.Port.Concrete.Protocols.PhotoFinish.Scg
{
    /// <summary>
    /// Polls a results database for photo-finish times of one event and raises Passing for each row
    /// new or changed since the previous poll.
    /// </summary>
    public class ScgDbReader : PhotoFinishBase
    {
        private readonly ILoggerFactory _loggerFactory;
        private string _connectionString;
        private int _eventId;
        private readonly Timer _updateTimer;
        private bool _disposed;
        private bool _isReading;
        /// <summary>
        /// Watermark of the newest modifieddate seen so far. It starts at a fixed early date, which
        /// ReloadData also restores.
        /// </summary>
        private DateTime _lastModified;
        private readonly object _timerLock;

        public ScgDbReader(ILoggerFactory loggerFactory, IPort port) 
            : base(loggerFactory.CreateLogger<ScgDbReader>(), port)
        {
            _loggerFactory = loggerFactory;
            _lastModified = new DateTime(2000,1,1);
            // A due time of int.MaxValue milliseconds keeps the timer idle until Initialize
            // reschedules it to a 5 s first tick and a 3 s period.
            _updateTimer = new Timer(ReadScgDatabase, _timerLock, int.MaxValue, 3000);
        }

        public override string Name => ToString();

        public string ConnectionString
        {
            get => _connectionString;
            set
            {
                if (value == _connectionString)
                {
                    return;
                }

                _connectionString = value;
                RaisePropertyChanged();
            }
        }

        public int EventId
        {
            get => _eventId;
            set
            {
                if (value == _eventId)
                {
                    return;
                }

                _eventId = value;
                RaisePropertyChanged();
            }
        }

        private void ReadScgDatabase(object state)
        {
            // Skips the tick after Dispose, and also skips a tick that arrives while the previous
            // read is still running, so slow queries do not stack up.
            if (_disposed || _isReading)
            {
                return;
            }

            _isReading = true;
            try
            {
                var photoResults = new List<ScgPhotoResult>();
                using (var conn = new SqlConnection(_connectionString))
                using (var cmd = new SqlCommand(@"SELECT [id], [competition], [skatenr], [roundtime], [ETtime], [modifieddate], [scheduleNumber]
                                       FROM [PHOTOTIMES] AS P
                                       INNER JOIN Competition AS C ON P.Competition = C.IndexNumber
                                       WHERE roundtime > 0 AND C.Event = @EventId
                                       ORDER BY modifieddate DESC", conn))
                {
                    cmd.Parameters.AddWithValue("@EventId", _eventId);
                    conn.Open();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A NULL id, skatenr or scheduleNumber becomes 0, while a NULL
                            // roundtime or modifieddate stays null.
                            var result = new ScgPhotoResult
                            {
                                Id = reader["id"] == DBNull.Value ? 0 : Convert.ToInt32(reader["id"], CultureInfo.InvariantCulture),
                                Cnr = reader["skatenr"] == DBNull.Value ? 0 : Convert.ToInt32(reader["skatenr"], CultureInfo.InvariantCulture),
                                ScheduleNumber = reader["scheduleNumber"] == DBNull.Value ? 0 : Convert.ToInt32(reader["scheduleNumber"], CultureInfo.InvariantCulture),
                                PhotoTime = reader["roundtime"] != DBNull.Value ? Convert.ToInt32(reader["roundtime"], CultureInfo.InvariantCulture) : null,
                                ModifiedAt = reader["modifieddate"] != DBNull.Value ? Convert.ToDateTime(reader["modifieddate"], CultureInfo.InvariantCulture) : null,
                            };
                            photoResults.Add(result);
                        }
                    }
                }
                // Only rows modified after the newest change of the previous poll are raised.
                var previousModified = _lastModified;
                // The watermark moves before any event is raised. A row with a null modifieddate
                // never counts toward it and never passes the filter below, because a lifted
                // comparison with null is false.
                if (photoResults.Any(x => x.ModifiedAt != null))
                {
                    // Example: rows modified at 10:00:01 and 10:00:04 set the watermark to
                    // 10:00:04. On the next tick a row still at 10:00:04 is not raised again, but
                    // one changed at 10:00:06 is.
                    _lastModified = photoResults.Where(x => x.ModifiedAt != null).Max(x => x.ModifiedAt.Value);
                }
                // Handlers run on the timer thread and get an empty raw string.
                foreach (var photoResult in photoResults.Where(x => x.ModifiedAt > previousModified)) {
                    // Lane and start number stay null; only Cnr, the time divided by 1000 and the
                    // schedule number are passed.
                    Passing?.Invoke(this, new PhotoFinishPassageEventArgs(photoResult.Cnr, photoResult.DecimalTime, "", null, null, photoResult.ScheduleNumber));
                }
            }
            catch (Exception ex)
            {
                // A failure while querying happens before the watermark moves, so the same rows
                // are retried on the next tick.
                Logger.LogWarning(ex, "Unable to read SCG photo-finish database");
            }
            finally
            {
                // Cleared in finally so one failed tick does not block all later ones.
                _isReading = false;
            }
        }

        public override void Dispose()
        {
            // Repeat calls do nothing. After the first call the timer is disposed, and any tick
            // already queued returns at the _disposed check.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _updateTimer.Dispose();
        }

        public override event EventHandler<PhotoFinishPassageEventArgs>? Passing;

        public override bool Initialize()
        {
            // Each assignment raises its own PropertyChanged, so listeners see Initializing and
            // then Running. Running is set without waiting for a successful query.
            Status = ClockStatus.Initializing;
            _isReading = false;
            _updateTimer.Change(5000, 3000);
            Status = ClockStatus.Running;
            return true;
        }

        public override JObject Serialize()
        {
            return new JObject(new JObject(new JProperty("Type", GetType().FullName),
                new JProperty("ConnectionString", ConnectionString),
                new JProperty("EventId", EventId)));
        }

        /// <summary>
        /// Builds a reader with no port from the saved ConnectionString and EventId. It does not
        /// poll until Initialize is called.
        /// </summary>
        public static ScgDbReader Deserialize(JObject json, ILoggerFactory loggerFactory)
            => new ScgDbReader(loggerFactory, null)
            {
                ConnectionString = (string)json["ConnectionString"],
                EventId = (int)json["EventId"],
            };

        /// <summary>
        /// The copy gets the same settings and logger factory, but its own idle timer, a fresh
        /// watermark and no Passing subscribers.
        /// </summary>
        public override ITimingDevice DeepCopy()
        {
            return new ScgDbReader(_loggerFactory, null)
            {
                ConnectionString = ConnectionString,
                EventId = EventId
            };
        }

        public override string ToString()
        {
            // A string shorter than 35 characters is shown whole. A longer one is cut to 32
            // characters plus "...", so a 60-character string shows as 35 characters.
            return "SCG Db Reader(" + ( _connectionString == null || _connectionString.Length < 35
                    ? _connectionString
                    : $"{_connectionString.Substring(0, 32)}...") + ")";
        }

        public void ReloadData()
        {
            // The next tick compares against the early starting date again, so it raises every row
            // for the event once more.
            _lastModified = new DateTime(2000, 1, 1);
        }
    }
}
