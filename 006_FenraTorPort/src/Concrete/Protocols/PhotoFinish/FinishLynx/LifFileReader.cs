/*
 * Turns FinishLynx LIF result files, delivered whole by a FileReader port, into photo-finish
 * passing events. The constructor sets the port to watch ".lif" files and hand over entire file
 * contents as one block. Initialize opens the port and subscribes OnDataReceived, which splits the
 * content into lines and comma fields, takes heat and round from the first line and collects
 * result rows. Only after every line has parsed does it raise Passing, once for each row whose
 * time plus Offset is non-negative. ReloadData rereads the folder so that a changed Offset can be
 * applied to files already there.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.IO.EventArgs;
using FenraTor.Port.Concrete.IO.Exceptions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FenraTor.Port.Concrete.Protocols.PhotoFinish.FinishLynx
{
    /// <summary>
    /// Reacts on finish lynx LIF files. This device reads the finish files send by Finish Lynx.
    /// </summary>
    public class LifFileReader : PhotoFinishBase
    {
        public LifFileReader(ILoggerFactory loggerFactory, IPort port) : base(loggerFactory.CreateLogger<LifFileReader>(), port)
        {
            // Any port other than a FileReader is rejected here, so every later cast of Port to
            // FileReader succeeds while the port is unchanged.
            if (port is not FileReader fileReader)
            {
                throw new NotImplementedException("LifFileReader needs FileReader port to work");
            }
            fileReader.LineSplitEnabled = false;//LIF file is not build to be processed line by line
            fileReader.FileExtentionFilter = ".lif";
            fileReader.NotifyFilters = NotifyFilters.Attributes | NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size;
            fileReader.Encoder = Encoding.UTF8;
        }

        /// <summary>
        /// Seconds added to each parsed time before the non-negative check: a time of 12.34 with
        /// Offset -0.5 is reported as 11.84, and a negative result drops the row.
        /// </summary>
        public decimal Offset { get; set; }
        /// <summary>
        /// Empty when the port is not a FileReader; used only by ToString.
        /// </summary>
        private string DataFolder => (Port as FileReader)?.DataFolder ?? string.Empty;

        public override string Name => ToString();

        public override void Dispose()
        {
            Status = ClockStatus.Disposing;
            // The handler is detached before the port is disposed.
            Port.DataReceived -= OnDataReceived;
            Port.Dispose();
        }

        /// <summary>
        /// Initialize/initiate the device
        /// </summary>
        public override bool Initialize()
        {
            Status = ClockStatus.Initializing;
            // Ensure we don't have duplicate handlers
            Port.DataReceived -= OnDataReceived;
            // Open sits outside the try, so an IOPortException thrown by Open reaches the caller
            // and Status stays Initializing.
            Port.Open();
            try
            {
                Port.Initialize();
                Port.DataReceived += OnDataReceived;
                Status = ClockStatus.Running;
                return true;
            }
            catch (IOPortException e)
            {
                Logger.LogError(e, "{This}: Error intializing port: {Message}", this, e.Message);
            }
            // Reached only after Port.Initialize throws IOPortException; any other exception
            // propagates.
            Status = ClockStatus.Error;
            return false;
        }

        /// <summary>
        /// Reload all files in selected folder. Can be used to reprocess the data if the offset value changed
        /// </summary>
        public async Task ReloadData()
        {
            // Does nothing when the port is not a FileReader.
            if (Port is FileReader fileServer)
            {
                await fileServer.RereadDirectory();
            }
        }

        /// <summary>
        /// Returns seconds, or null for empty or unparseable input. Traces: "1:23.45" becomes
        /// "123.45", then minutes 1 and "23.45", giving 83.45; "12345" becomes "123.45" and gives
        /// 83.45 the same way; "9,87" gives 9.87.
        /// </summary>
        private decimal? ConvertTimeToDecimal(string stringTime)
        {
            if (string.IsNullOrEmpty(stringTime))
            {
                return null;
            }

            //remove any white spaces and ':'
            var stringVal = stringTime.Trim();
            stringVal = stringVal.Replace(":", "");
            stringVal = stringVal.Replace(',', '.'); //Change dutch decimal separator to dot

            //only single dot allowed to be accepted for good formatting (example bad: 'ST-CANC.' )
            if (stringVal.ToCharArray().Count(x => x == '.') == 2)
            {
                // Exactly two dots drop the first one, so "1.23.45" becomes "123.45"; three or
                // more dots are left as they are and usually fail to parse.
                stringVal = stringVal.Remove(stringVal.IndexOf('.'), 1);
            }

            //Add the floating dot if string does not contains one
            if (!stringVal.Contains(".") && stringVal.Length > 3)
            {
                // Digit strings longer than three characters get a dot before their last two
                // digits ("12345" becomes "123.45"); shorter ones such as "123" stay whole
                // seconds.
                stringVal = stringVal.Insert(stringVal.Length - 2, ".");
            }

            var minutes = 0;
            // A dot past index 2 means everything before the last two integer digits is minutes;
            // those are split off and stringVal keeps only the two seconds digits and the
            // fraction.
            if (stringVal.IndexOf(".", StringComparison.Ordinal) > 2)
            {
                if (!int.TryParse(stringVal.Substring(0, stringVal.IndexOf(".", StringComparison.Ordinal) - 2), out minutes))
                {
                    return null;
                }
                stringVal = stringVal.Substring(stringVal.IndexOf(".", StringComparison.Ordinal) - 2);
            }

            // The dot separator is fixed here, so parsing does not depend on the current culture.
            if (decimal.TryParse(stringVal, NumberStyles.Number, new NumberFormatInfo { NumberDecimalSeparator = "." }, out var time))
            {
                return time + (minutes * 60);
            }

            return null;
        }


        /// <summary>
        /// Matches the first run of digits in a string.
        /// </summary>
        private static readonly Regex IntegerString = new Regex(@"\d+", RegexOptions.Compiled);
        /// <summary>
        /// Returns the first digit run as an int ("H12" gives 12) or 0 when there is none; a digit
        /// run too long for int makes int.Parse throw OverflowException.
        /// </summary>
        private int ParseIntSafe(string value)
        {
            var match = IntegerString.Match(value);
            if (!match.Success) return 0;
            return int.Parse(match.Value);
        }


        private void OnDataReceived(object? sender, IODataReceivedEventArgs args)
        {
            // Splits on carriage return only.
            var lines = args.Data?.Split('\r');
            var heat = 0;
            var round = 0;

            // Rows are only collected inside the loop; a handled parse error returns before any
            // event is raised for this file.
            var parsed = new List<dynamic?>();

            for (int i = 0; i < lines.Length; i++)
            {
                var lineStr = lines[i];
                string raw;
                // raw holds at most the first 512 characters of the line, taken before the field
                // loop consumes lineStr.
                if (lineStr.Length < 512)
                {
                    raw = lineStr[..];
                }
                else
                {
                    raw = lineStr[..512];
                }

                var line = new List<string>();
                // A field starting with a quote runs to the first comma after its closing quote,
                // so quoted commas stay inside: "\"Doe, J\",12" yields "Doe, J" and "12". Quotes
                // are stripped from every field, and a trailing comma adds no empty last field.
                do
                {
                    int index;
                    // A lone quote character is treated as a plain field.
                    var isQuote = lineStr.Length > 1 && lineStr[0] == '"';
                    if (isQuote)
                    {
                        var end = lineStr.IndexOf('"', 1);
                        index = lineStr.IndexOf(',', end);
                    }
                    else
                    {
                        index = lineStr.IndexOf(',');
                    }

                    if (index == -1)
                    {
                        line.Add(lineStr.Replace("\"", ""));
                        lineStr = "";
                    }
                    else
                    {
                        // For quoted fields the substring starts after the opening quote and stops
                        // before the comma.
                        line.Add(lineStr.Substring(isQuote ? 1 : 0, isQuote ? index - 1 : index).Replace("\"", ""));
                        lineStr = lineStr.Remove(0, index + 1);
                    }

                } while (lineStr.Length > 0);

                try
                {
                    // The first line carries the heat header: field 0 holds the schedule number
                    // (the FinishLynx export writes it there) and field 2 the round.
                    if (i == 0 && line.Count > 3) //Line 0 (HeatTitle)
                    {
                        heat = ParseIntSafe(line[0]);
                        round = ParseIntSafe(line[2]);
                    }
                    else if (line.Count >= 7 && ParseIntSafe(line[0]) > 0)
                    {
                        // A result row needs at least seven fields and a positive number in field
                        // 0; other lines are skipped. Lane is set only when field 2 is a whole
                        // integer, and Time may be null.
                        parsed.Add(new
                        {
                            heat,
                            round,
                            Cnr = ParseIntSafe(line[1]),
                            Lane = int.TryParse(line[2], out var lane) ? lane : (int?)null,
                            StartPosition = line[4] + " " + line[5],
                            ScheduleNumber = heat,
                            Time = ConvertTimeToDecimal(line[6]),
                            RawData = raw //use the raw data for the cnr value. The regular split method is not capable of differentiating closely spaced , and ""
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Only FormatException and ArgumentNullException are logged, and they end
                    // processing of the whole file; any other exception is rethrown to the port's
                    // event raiser.
                    if (ex is not FormatException and not ArgumentNullException)
                    {
                        throw;
                    }
                    Logger.LogWarning("{This}: Error passing data\n {Message}", this, ex.Message);
                    return;
                }
            }

            foreach (var p in parsed)
            {
                // A null Time stays null, and null >= 0 is false, so rows without a parseable time
                // raise no event.
                decimal? time = p.Time == null ? null : p.Time + Offset;
                if (time >= 0)
                {
                    Passing?.Invoke(this, new PhotoFinishPassageEventArgs(p.Cnr, time.Value, p.RawData, null, p.Lane, p.ScheduleNumber));
                }
            }
        }

        #region Serialize/Deserialize/DeepCopy

        /// <summary>
        /// Stores the type name, the port settings and Offset, which Deserialize reads back.
        /// </summary>
        public override JObject Serialize()
        {
            return new JObject(
                new JObject(
                    new JProperty("Type", GetType().FullName),
                    new JProperty("Port", Port.Serialize()),
                    new JProperty("Offset", Offset))
                );
        }

        public static LifFileReader Deserialize(JObject json, ILoggerFactory loggerFactory)
        {
            IPort port;
            switch ((string)json["Port"]["PortType"])
            {
                case "FenraTor.Port.Concrete.IO.FileReader":
                    // Built with Encoding.Unicode, but the constructor then sets the port's
                    // Encoder to UTF-8.
                    port = new FileReader(loggerFactory, (string)json["Port"]["DataFolder"], Encoding.Unicode);
                    break;
                default:
                    // Any other PortType is rejected.
                    throw new ArgumentException("Unable to deserialize port from settings");
            }
            // A missing Offset defaults to 0.
            return new LifFileReader(loggerFactory, port) { Offset = (decimal?)json["Offset"] ?? 0 };
        }

        public override ITimingDevice DeepCopy()
        {
            // Shallow copy: the clone references the same Port object as the original.
            return (LifFileReader)MemberwiseClone();
        }
        #endregion

        public override event EventHandler<PhotoFinishPassageEventArgs>? Passing;

        public override string ToString()
        {
            // Folder paths of 35 characters or more are shortened to their first 32 plus "...";
            // Name returns this text.
            return "LIF File Reader(" + (DataFolder.Length < 35 ? DataFolder : DataFolder[..32] + "...") + ")";
        }
    }
}
