/*
 * One weather reading: its occasion and time, plus optional air temperature, ice temperature and
 * humidity.
 */
using System;

namespace FenraTor.API.Model
{
    public class ApiCondition
    {
        public string Occasion { get; set; }
        public DateTime TimeStamp { get; set; }
        public decimal? AirTemperature { get; set; }
        public decimal? IceTemperature { get; set; }
        public decimal? Humidity { get; set; }
    }
}
