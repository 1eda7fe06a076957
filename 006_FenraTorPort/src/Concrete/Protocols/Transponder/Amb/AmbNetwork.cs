/*
 * Combines three AMB transponder decoders, one per loop and each on its own TCP client port, into
 * one timing device with a running day-time clock. Initialize points each port at its configured
 * host[:port] address, initializes only the decoders that have an address and subscribes to their
 * events. Passings from every decoder are re-raised as one Passing event; each start pulse also
 * resyncs the running clock, whose ticks are forwarded through the WPF dispatcher as
 * RunningTimeUpdate. Start inputs and offsets live on the decoders themselves, and Serialize,
 * Deserialize and DeepCopy carry this configuration between instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.IO.Exceptions;
using FenraTor.Port.Support;

namespace FenraTor.Port.Concrete.Protocols.Transponder.Amb;

public class AmbNetwork : TransponderBase, IRunningTimeTimingDevice
{
	public AmbNetwork([NotNull] ILoggerFactory loggerFactory, [CanBeNull] IPort port) : base(loggerFactory.CreateLogger<AmbNetwork>(), port)
	{
		_loggerFactory = loggerFactory;
		// The clock is created and subscribed once here, and its ticks are ignored until
		// Initialize sets Status to Running.
		_runningClock = new SystemTimeRunningClock(100, ClockMode.DayTimeClock);
		_runningClock.RunningTimeUpdate += RunningClockOnRunningTimeUpdate;

		// Create AMB decoders
		_finish500Decoder = new AmbDecoder(loggerFactory, new TcpClientPort(loggerFactory, System.Text.Encoding.ASCII) { RemotePort = 5100 }) { LoopName = "Finish 500m", Location = LoopLocation.F1 };
		// Each decoder starts with remote port 5100, the same default that GetSegmentsFromAddress
		// supplies; Initialize fills in the remote address.
		_finish1000Decoder = new AmbDecoder(loggerFactory, new TcpClientPort(loggerFactory, System.Text.Encoding.ASCII) { RemotePort = 5100 }) { LoopName = "Finish 1000m", Location = LoopLocation.F2 };
		_start1000Decoder = new AmbDecoder(loggerFactory, new TcpClientPort(loggerFactory, System.Text.Encoding.ASCII) { RemotePort = 5100 }) { LoopName = "Crossing Straight", Location = LoopLocation.F3 };
	}

	public override void Dispose()
	{
		// Status changes before teardown, so clock ticks that arrive meanwhile are dropped by
		// RunningClockOnRunningTimeUpdate.
		Status = ClockStatus.Disposing;
		_runningClock.RunningTimeUpdate -= RunningClockOnRunningTimeUpdate;

		_finish500Decoder?.Dispose();
		_finish1000Decoder?.Dispose();
		_start1000Decoder?.Dispose();
	}

	public override string Name => ToString();

	public override bool Initialize()
	{
		// A running device is left as it is. Otherwise handlers are removed first, so a repeated
		// Initialize doesn't subscribe them twice.
		if (Status == ClockStatus.Running) return true;
		Status = ClockStatus.Initializing;

		// Clear event handlers
		_finish500Decoder.Passing -= DecoderOnPassing;
		_finish500Decoder.StartPulse -= DecoderOnStartPulse;
		_finish1000Decoder.Passing -= DecoderOnPassing;
		_finish1000Decoder.StartPulse -= DecoderOnStartPulse;
		_start1000Decoder.Passing -= DecoderOnPassing;
		_start1000Decoder.StartPulse -= DecoderOnStartPulse;

		// Format the decoder addresses
		try
		{
			// A decoder with a blank address is neither initialized nor subscribed, so it raises
			// nothing through this device.
			if (!string.IsNullOrWhiteSpace(_finish500DecoderAddress))
			{
				if (_finish500Decoder.Port is TcpClientPort finish500Port)
				{
					var addressParts = GetSegmentsFromAddress(_finish500DecoderAddress);
					finish500Port.RemoteAddress = addressParts[0];
					finish500Port.RemotePort = Int32.Parse(addressParts[1]);
				}
				_finish500Decoder.Initialize();
				_finish500Decoder.Passing += DecoderOnPassing;
				_finish500Decoder.StartPulse += DecoderOnStartPulse;
			}

			if (!string.IsNullOrWhiteSpace(_finish1000DecoderAddress))
			{
				if (_finish1000Decoder.Port is TcpClientPort finish1000Port)
				{
					var addressParts = GetSegmentsFromAddress(_finish1000DecoderAddress);
					finish1000Port.RemoteAddress = addressParts[0];
					finish1000Port.RemotePort = Int32.Parse(addressParts[1]);
				}
				_finish1000Decoder.Initialize();
				_finish1000Decoder.Passing += DecoderOnPassing;
				_finish1000Decoder.StartPulse += DecoderOnStartPulse;
			}

			if (!string.IsNullOrWhiteSpace(_start1000DecoderAddress))
			{
				if (_start1000Decoder.Port is TcpClientPort start1000Port)
				{
					var addressParts = GetSegmentsFromAddress(_start1000DecoderAddress);
					start1000Port.RemoteAddress = addressParts[0];
					start1000Port.RemotePort = Int32.Parse(addressParts[1]);
				}
				_start1000Decoder.Initialize();
				_start1000Decoder.Passing += DecoderOnPassing;
				_start1000Decoder.StartPulse += DecoderOnStartPulse;
			}

			// This point is reached only after every configured decoder initialized without
			// throwing.
			Status = ClockStatus.Running;
		}
		catch (IOPortException ex)
		{
			// The error is logged and rethrown, and Status stays at Initializing.
			Logger.LogError(ex, $"{this}: Error initializing port{ex.Message}");
			throw;
		}

		return true;
	}

	private void RunningClockOnRunningTimeUpdate(object sender, RunningClockUpdateEventArgs e)
	{
		// Ticks are dropped unless Status is Running, and also when no WPF Application exists.
		// Otherwise RawTime is converted to decimal and raised at Background priority on the
		// application's dispatcher.
		if (Status != ClockStatus.Running) return;
		Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Background,
		                                             new Action(() =>
		                                             {
			                                             RunningTimeUpdate?.Invoke(this,
			                                                                       new RunningTimeUpdateEventArgs(
				                                                                       Convert.ToDecimal(e.RawTime)));
		                                             }));
	}

	public event EventHandler<RunningTimeUpdateEventArgs> RunningTimeUpdate;

	private void DecoderOnStartPulse([NotNull] object sender, [NotNull] PulseEventArgs e)
	{
		// The pulse time is read as seconds since the Unix epoch in UTC. The clock is synced
		// before the pulse is forwarded with this device as sender, so listeners see an already
		// synced clock.
		var time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(System.Convert.ToDouble(e.Time));
		_runningClock.SyncTime(time);
		StartPulse?.Invoke(this, e);
	}

	public static string[] GetSegmentsFromAddress([CanBeNull] string input)
	{
		// Splits on every colon, so "host:5200" gives ["host", "5200"]; without a colon, or for
		// null, the port defaults to "5100".
		if (input is not null && input.IndexOf(':') > -1)
		{
			return input.Split(':');
		}
		return [input, "5100"];
	}

	public override event EventHandler<TransponderPassageEventArgs> Passing;

	/// <summary>
	/// All three decoders feed this handler, so subscribers get one merged stream with this device
	/// as sender rather than the decoder.
	/// </summary>
	private void DecoderOnPassing(object sender, TransponderPassageEventArgs e) => Passing?.Invoke(this, e);

	public override event EventHandler<PulseEventArgs> StartPulse;

	public override JObject Serialize()
	{
		// Writes the type name plus the address, start input and both offsets for each of the
		// three decoders.
		return new JObject(
		    new JObject([
			    new JProperty("Type", GetType().FullName), new JProperty("Finish500DecoderAddress", Finish500DecoderAddress),
			    new JProperty("Finish500StartInput", Finish500StartInput), new JProperty("Finish500StartOffset", Finish500StartOffset),
			    new JProperty("Finish500PassingOffset", Finish500PassingOffset),
			    new JProperty("Finish1000DecoderAddress", Finish1000DecoderAddress), new JProperty("Finish1000StartInput", Finish1000StartInput),
			    new JProperty("Finish1000StartOffset", Finish1000StartOffset), new JProperty("Finish1000PassingOffset", Finish1000PassingOffset), new JProperty("Start1000DecoderAddress", Start1000DecoderAddress),
			    new JProperty("Start1000StartInput", Start1000StartInput), new JProperty("Start1000StartOffset", Start1000StartOffset)
			    , new JProperty("Start1000PassingOffset", Start1000PassingOffset)
		    ]));
	}

	public static AmbNetwork Deserialize([NotNull] JObject json, [CanBeNull] ILoggerFactory loggerFactory)
	{
		// Built with no port; the initializer's start-input and offset setters write into the
		// decoders the constructor created. Address keys may be absent and read as null, but the
		// numeric keys must be present because ToObject is called on them.
		return new AmbNetwork(loggerFactory, null)
		{
			Finish500DecoderAddress = (string)json["Finish500DecoderAddress"], Finish500StartInput = json["Finish500StartInput"].ToObject<int>(),
            Finish500StartOffset = json["Finish500StartOffset"].ToObject<decimal>(), Finish500PassingOffset = json["Finish500PassingOffset"].ToObject<decimal>(), Finish1000DecoderAddress = (string)json["Finish1000DecoderAddress"],
			Finish1000StartInput = json["Finish1000StartInput"].ToObject<int>(), Finish1000StartOffset = json["Finish1000StartOffset"].ToObject<decimal>(), Finish1000PassingOffset = json["Finish1000PassingOffset"].ToObject<decimal>(), Start1000DecoderAddress = (string)json["Start1000DecoderAddress"],
			Start1000StartInput = json["Start1000StartInput"].ToObject<int>(), Start1000StartOffset = json["Start1000StartOffset"].ToObject<decimal>(), Start1000PassingOffset = json["Start1000PassingOffset"].ToObject<decimal>()

		};
	}

	public override ITimingDevice DeepCopy()
	{
		// Copies configuration and Priority into a fresh instance with new decoders and a new
		// clock; Status, event subscribers and port connections are not carried over.
		var newAmbNetwork = new AmbNetwork(_loggerFactory, null)
		{
			Priority = Priority,
			Finish500DecoderAddress = Finish500DecoderAddress,
			Finish500StartInput = Finish500StartInput,
			Finish500StartOffset = Finish500StartOffset,
			Finish500PassingOffset = Finish500PassingOffset,
			Finish1000DecoderAddress = Finish1000DecoderAddress,
			Finish1000StartInput = Finish1000StartInput,
			Finish1000StartOffset = Finish1000StartOffset,
			Finish1000PassingOffset = Finish1000PassingOffset,
			Start1000DecoderAddress = Start1000DecoderAddress,
			Start1000StartInput = Start1000StartInput,
			Start1000StartOffset = Start1000StartOffset,
			Start1000PassingOffset = Start1000PassingOffset
		};
		return newAmbNetwork;
	}

	public override string ToString()
	{
		var strResult = new List<string>();
		// With only the 500 m and start addresses set, the result is "AMB Network: <F500, S1000>";
		// this string also serves as Name.
		if (!(string.IsNullOrEmpty(Finish500DecoderAddress))) strResult.Add("F500");
		if (!(string.IsNullOrEmpty(Finish1000DecoderAddress))) strResult.Add("F1000");
		if (!(string.IsNullOrWhiteSpace(Start1000DecoderAddress))) strResult.Add("S1000");
		return "AMB Network: <" + string.Join(", ", strResult) + ">";
	}


	private string _finish500DecoderAddress;
	private string _finish1000DecoderAddress;
	private string _start1000DecoderAddress;

	public string Finish500DecoderAddress
	{
		get => _finish500DecoderAddress;
		set
		{
			// Address setters only store the value and raise change notification. The ports pick
			// up the new value on the next Initialize, which does nothing while Running.
			if (value == _finish500DecoderAddress) return;
			_finish500DecoderAddress = value;
			RaisePropertyChanged();
		}
	}
	public string Finish1000DecoderAddress
	{
		get => _finish1000DecoderAddress;
		set
		{
			if (value == _finish1000DecoderAddress) return;
			_finish1000DecoderAddress = value;
			RaisePropertyChanged();
		}
	}
	public string Start1000DecoderAddress
	{
		get => _start1000DecoderAddress;
		set
		{
			if (value == _start1000DecoderAddress) return;
			_start1000DecoderAddress = value;
			RaisePropertyChanged();
		}
	}

	public int Finish500StartInput
	{
		get => _finish500Decoder.StartChannel;
		set
		{
			// Start input and offset properties have no backing field; they read and write the
			// decoder directly, so a change reaches it without reinitializing.
			if (value == _finish500Decoder.StartChannel) return;
			_finish500Decoder.StartChannel = value;
			RaisePropertyChanged();
		}
	}
	public int Finish1000StartInput
	{
		get => _finish1000Decoder.StartChannel;
		set
		{
			if (value == _finish1000Decoder.StartChannel) return;
			_finish1000Decoder.StartChannel = value;
			RaisePropertyChanged();
		}
	}
	public int Start1000StartInput
	{
		get => _start1000Decoder.StartChannel;
		set
		{
			if (value == _start1000Decoder.StartChannel) return;
			_start1000Decoder.StartChannel = value;
			RaisePropertyChanged();
		}
	}

	public decimal Finish500StartOffset
	{
		get => _finish500Decoder.StartOffset;
		set
		{
			if (value == _finish500Decoder.StartOffset) return;
			_finish500Decoder.StartOffset = value;
			RaisePropertyChanged();
		}
	}

	public decimal Finish500PassingOffset
	{
		get => _finish500Decoder.PassingOffset;
		set
		{
			if (value == _finish500Decoder.PassingOffset) return;
			_finish500Decoder.PassingOffset = value;
			RaisePropertyChanged();
		}
	}

	public decimal Finish1000StartOffset
	{
		get => _finish1000Decoder.StartOffset;
		set
		{
			if (value == _finish1000Decoder.StartOffset) return;
			_finish1000Decoder.StartOffset = value;
			RaisePropertyChanged();
		}
	}

	public decimal Finish1000PassingOffset
	{
		get => _finish1000Decoder.PassingOffset;
		set
		{
			if (value == _finish1000Decoder.PassingOffset) return;
			_finish1000Decoder.PassingOffset = value;
			RaisePropertyChanged();
		}
	}
	public decimal Start1000StartOffset
	{
		get => _start1000Decoder.StartOffset;
		set
		{
			if (value == _start1000Decoder.StartOffset) return;
			_start1000Decoder.StartOffset = value;
			RaisePropertyChanged();
		}
	}
	public decimal Start1000PassingOffset
	{
		get => _start1000Decoder.PassingOffset;
		set
		{
			if (value == _start1000Decoder.PassingOffset) return;
			_start1000Decoder.PassingOffset = value;
			RaisePropertyChanged();
		}
	}

	/// <summary>
	/// Created once in the constructor and never replaced, so their settings persist across
	/// Initialize calls.
	/// </summary>
	private readonly AmbDecoder _finish500Decoder;
	private readonly AmbDecoder _finish1000Decoder;
	private readonly AmbDecoder _start1000Decoder;
	private readonly ILoggerFactory _loggerFactory;
	/// <summary>
	/// Shared by all three decoders, and any decoder's start pulse resyncs it.
	/// </summary>
	private readonly SystemTimeRunningClock _runningClock;
}
