/*
 * Captures audio from a chosen output device and turns it into a stream of smoothed loudness and
 * band-level numbers. An id that parses as an ASIO selection goes to a dedicated ASIO thread; any
 * other id is matched against active WASAPI render endpoints and captured by loopback. Each buffer
 * is mixed down to mono floats and fed to one per-run clock, which keeps filter and follower state
 * between buffers, so buffers must be stepped in arrival order. At most one JSON line per output
 * interval goes to standard output, diagnostics go to standard error, and capture failures set
 * exit code 2.
 */
using System.Text.Json;
using NAudio.CoreAudioApi;
using NAudio.Wave;

internal static class AudioReactiveRunner
{
	/// <summary>
	/// Gives roughly 30 output lines per second; buffers arriving sooner than this after the last
	/// emitted line still advance the clock but are not written.
	/// </summary>
	private const int OutputIntervalMs = 33;

	public static async Task RunAsync(string outputDeviceId = null, CancellationToken cancellationToken = default)
	{
		// Audio-reactive outward boundary. It emits only aggregate scalars; consumers never
		// receive PCM frames or recognizable audio content.
		if (AsioAudioSource.TryParseDeviceId(outputDeviceId, out var asioSelection))
		{
			// The ASIO path replaces the WASAPI lookup entirely, and this awaits that thread's
			// completion.
			await RunAsioAsync(asioSelection, cancellationToken);
			return;
		}
		// A blank or unmatched id yields null, which ends the run with exit code 2 before any
		// capture starts.
		var selectedDevice = FindSelectedDevice(outputDeviceId);
		if (selectedDevice is null)
		{
			Console.Error.WriteLine("[audio-reactive] no verified music output endpoint");
			Environment.ExitCode = 2;
			return;
		}
		// The linked source lets a capture failure end the wait below without touching the
		// caller's token.
		using var stopped = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		using var capture = new WasapiLoopbackCapture(selectedDevice);
		var clock = new AudioReactiveClock();
		var outputLock = new object();
		long lastOutputAt = 0;
		capture.DataAvailable += (_, eventArgs) =>
		{
			try
			{
				var samples = ReadMonoSamples(eventArgs.Buffer, eventArgs.BytesRecorded, capture.WaveFormat);
				// The clock is stepped for every buffer, including ones later skipped by the rate
				// limit, so smoothing sees all the audio.
				var frame = clock.Step(samples, capture.WaveFormat.SampleRate, Environment.TickCount64);
				var now = Environment.TickCount64;
				// Example: last line at 1000 ms and now 1020 gives 20 < 33, so nothing is written;
				// at 1040 a line is written and 1040 stored.
				if (now - Interlocked.Read(ref lastOutputAt) < OutputIntervalMs) return;
				Interlocked.Exchange(ref lastOutputAt, now);
				var payload = JsonSerializer.Serialize(new
				{
					kind = "audio-reactive",
					timeMs = frame.TimeMs,
					valid = frame.Valid,
					rms = frame.Rms,
					energy = frame.Energy,
					low = frame.Low,
					mid = frame.Mid,
					high = frame.High,
					transient = frame.Transient,
					beatPulse = frame.BeatPulse
				});
				lock (outputLock)
				{
					Console.WriteLine(payload);
					Console.Out.Flush();
				}
			}
			catch (Exception exception)
			{
				// A failing buffer is only logged; capture continues and the exit code is
				// unchanged.
				Console.Error.WriteLine($"[audio-reactive] {exception.GetType().Name}: {exception.Message}");
			}
		};
		capture.RecordingStopped += (_, eventArgs) =>
		{
			// Stops without an exception, such as after cancellation, are ignored here.
			if (eventArgs.Exception is null) return;
			Console.Error.WriteLine($"[audio-reactive] stopped: {eventArgs.Exception.GetType().Name}: {eventArgs.Exception.Message}");
			// A capture that fails after starting ends the run with code 2.
			Environment.ExitCode = 2;
			stopped.Cancel();
		};
		try
		{
			capture.StartRecording();
			// Emits a one-time source line of a different kind, carrying the endpoint id and
			// friendly name.
			Console.WriteLine(JsonSerializer.Serialize(new { kind = "audio-reactive-source", type = "wasapi", id = selectedDevice.ID, name = selectedDevice.FriendlyName }));
			Console.Out.Flush();
			// Waits here until cancelled or the capture fails, while the capture callbacks do the work.
			await Task.Delay(Timeout.Infinite, stopped.Token);
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception exception)
		{
			Console.Error.WriteLine($"[audio-reactive] unavailable: {exception.GetType().Name}: {exception.Message}");
			Environment.ExitCode = 2;
		}
		finally
		{
			// Stop errors are swallowed so the device is still disposed.
			try { capture.StopRecording(); } catch { }
			selectedDevice?.Dispose();
		}
	}

	/// <summary>
	/// Runs the ASIO source on an STA background thread and returns a task that completes when that
	/// thread finishes, whether Run returns, is cancelled or throws; the task itself never faults.
	/// </summary>
	private static Task RunAsioAsync(AsioAudioSelection selection, CancellationToken cancellationToken)
	{
		var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		var thread = new Thread(() =>
		{
			try
			{
				var clock = new AudioReactiveClock();
				var outputLock = new object();
				long lastOutputAt = 0;
				AsioAudioSource.Run(selection, (samples, sampleRate) =>
				{
					try
					{
						var now = Environment.TickCount64;
						// Unlike the WASAPI path, one timestamp serves both the clock step and the
						// rate-limit check.
						var frame = clock.Step(samples, sampleRate, now);
						if (now - Interlocked.Read(ref lastOutputAt) < OutputIntervalMs) return;
						Interlocked.Exchange(ref lastOutputAt, now);
						var payload = JsonSerializer.Serialize(new
						{
							kind = "audio-reactive",
							timeMs = frame.TimeMs,
							valid = frame.Valid,
							rms = frame.Rms,
							energy = frame.Energy,
							low = frame.Low,
							mid = frame.Mid,
							high = frame.High,
							transient = frame.Transient,
							beatPulse = frame.BeatPulse
						});
						lock (outputLock)
						{
							Console.WriteLine(payload);
							Console.Out.Flush();
						}
					}
					catch (Exception exception)
					{
						Console.Error.WriteLine($"[audio-reactive] {exception.GetType().Name}: {exception.Message}");
					}
				}, cancellationToken);
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception exception)
			{
				Console.Error.WriteLine($"[audio-reactive] ASIO unavailable: {exception.GetType().Name}: {exception.Message}");
				Environment.ExitCode = 2;
			}
			finally
			{
				completion.TrySetResult();
			}
		});
		thread.SetApartmentState(ApartmentState.STA);
		// As a background thread it does not keep the process alive at exit.
		thread.IsBackground = true;
		thread.Start();
		return completion.Task;
	}

	/// <summary>
	/// Returns the active render endpoint whose id matches exactly; every non-matching device is
	/// disposed, and the caller owns the returned one. Lookup exceptions are logged and fall
	/// through to the unavailable message and null.
	/// </summary>
	private static MMDevice FindSelectedDevice(string outputDeviceId)
	{
		if (string.IsNullOrWhiteSpace(outputDeviceId)) return null;
		try
		{
			using var enumerator = new MMDeviceEnumerator();
			var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
			for (int index = 0; index < devices.Count; index++)
			{
				var device = devices[index];
				if (string.Equals(device.ID, outputDeviceId, StringComparison.Ordinal)) return device;
				device.Dispose();
			}
		}
		catch (Exception exception)
		{
			Console.Error.WriteLine($"[audio-reactive] device lookup failed: {exception.GetType().Name}: {exception.Message}");
		}
		Console.Error.WriteLine($"[audio-reactive] selected device unavailable: {outputDeviceId}");
		return null;
	}

	/// <summary>
	/// Averages all channels of each frame. Example: 16-bit stereo is 4 bytes per frame, so 962
	/// recorded bytes give 240 frames and the 2 trailing bytes are ignored.
	/// </summary>
	private static float[] ReadMonoSamples(byte[] buffer, int bytesRecorded, WaveFormat format)
	{
		int channels = Math.Max(1, format.Channels);
		int bytesPerSample = Math.Max(1, format.BitsPerSample / 8);
		int frameBytes = channels * bytesPerSample;
		int frames = bytesRecorded / Math.Max(1, frameBytes);
		var values = new float[frames];
		for (int frameIndex = 0; frameIndex < frames; frameIndex++)
		{
			double sum = 0;
			int frameOffset = frameIndex * frameBytes;
			for (int channel = 0; channel < channels; channel++)
			{
				sum += ReadSample(buffer, frameOffset + channel * bytesPerSample, bytesPerSample, format.Encoding);
			}
			values[frameIndex] = (float)(sum / channels);
		}
		return values;
	}

	/// <summary>
	/// Scales integer samples to about -1..1; widths other than 2, 3 or 4 bytes read as silence.
	/// </summary>
	private static double ReadSample(byte[] buffer, int offset, int bytesPerSample, WaveFormatEncoding encoding)
	{
		if (bytesPerSample == 2)
			return BitConverter.ToInt16(buffer, offset) / 32768.0;
		if (bytesPerSample == 3)
		{
			int value = buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16);
			// Sign-extends the 24-bit value; bytes FF FF FF become -1, so the result is
			// -1/8388608.
			if ((value & 0x00800000) != 0) value |= unchecked((int)0xff000000);
			return value / 8388608.0;
		}
		if (bytesPerSample == 4 && encoding == WaveFormatEncoding.IeeeFloat)
			return BitConverter.ToSingle(buffer, offset);
		if (bytesPerSample == 4)
			return BitConverter.ToInt32(buffer, offset) / 2147483648.0;
		return 0;
	}

	private sealed class AudioReactiveClock
	{
		private const int DefaultSampleRate = 48000;
		/// <summary>
		/// Maps decibels linearly to 0..1: -58 dB gives 0, -33 dB gives 0.5, -8 dB gives 1.
		/// </summary>
		private const double MinDb = -58, MaxDb = -8;
		private const double EnergyAttackMs = 42, EnergyReleaseMs = 220, BandAttackMs = 55, BandReleaseMs = 260, PulseDecayMs = 190;
		/// <summary>
		/// lowState and midState are one-pole lowpass outputs carried across buffers, so band
		/// splitting is continuous between calls.
		/// </summary>
		private double lowState, midState, energy, low, mid, high, transient, beatPulse;
		private int sampleRate = DefaultSampleRate;

		public AudioFrame Step(float[] samples, int rate, long timeMs)
		{
			sampleRate = Math.Max(1, rate);
			// Elapsed time comes from sample count: 480 samples at 48000 Hz is 10 ms; an empty
			// buffer assumes 16 ms so values still decay.
			double elapsedMs = samples.Length == 0 ? 16.0 : samples.Length / (double)sampleRate * 1000.0;
			// At 48000 Hz the 180 Hz alpha is 1 - exp(-0.02356), about 0.0233.
			double lowAlpha = LowpassAlpha(180, sampleRate);
			double midAlpha = LowpassAlpha(2200, sampleRate);
			double allMs = 0, lowMs = 0, midMs = 0, highMs = 0;
			foreach (float sample in samples)
			{
				lowState += lowAlpha * (sample - lowState);
				midState += midAlpha * (sample - midState);
				var bandLow = lowState;
				// The three bands come from subtraction, so low + mid + high always equals the
				// sample.
				var bandMid = midState - lowState;
				var bandHigh = sample - midState;
				allMs += sample * sample;
				lowMs += bandLow * bandLow;
				midMs += bandMid * bandMid;
				highMs += bandHigh * bandHigh;
			}
			int count = Math.Max(1, samples.Length);
			// The 1.28 exponent compresses quieter levels: a normalized 0.5 becomes about 0.41.
			double rawEnergy = Math.Pow(NormalizedDb(DbFromMeanSquare(allMs / count)), 1.28);
			double rawLow = NormalizedDb(DbFromMeanSquare(lowMs / count));
			double rawMid = NormalizedDb(DbFromMeanSquare(midMs / count));
			double rawHigh = NormalizedDb(DbFromMeanSquare(highMs / count));
			double old = energy, oldHigh = high;
			energy = Follow(energy, rawEnergy, elapsedMs, EnergyAttackMs, EnergyReleaseMs);
			low = Follow(low, rawLow, elapsedMs, BandAttackMs, BandReleaseMs);
			mid = Follow(mid, rawMid, elapsedMs, BandAttackMs, BandReleaseMs);
			high = Follow(high, rawHigh, elapsedMs, BandAttackMs, BandReleaseMs);
			// The impulse is the larger positive rise of energy or 0.7 times the rise of high,
			// scaled by 4.2 and clamped; an energy rise of 0.1 gives 0.42.
			double impulse = Clamp01(Math.Max(0, Math.Max(energy - old, (high - oldHigh) * 0.7)) * 4.2);
			// Transient and beatPulse use the same rule: the new impulse or the decayed old value,
			// whichever is larger; a 10 ms buffer decays by exp(-10/190), about 0.949.
			transient = Math.Max(impulse, transient * Math.Exp(-elapsedMs / PulseDecayMs));
			beatPulse = Math.Max(impulse, beatPulse * Math.Exp(-elapsedMs / PulseDecayMs));
			// Rms is the raw linear level, neither normalized nor clamped.
			double rms = Math.Sqrt(allMs / count);
			return new AudioFrame(timeMs, true, rms, Clamp01(energy), Clamp01(low), Clamp01(mid), Clamp01(high), Clamp01(transient), Clamp01(beatPulse));
		}

		private static double LowpassAlpha(double cutoffHz, int sampleRate)
		{
			return 1.0 - Math.Exp(-2.0 * Math.PI * cutoffHz / sampleRate);
		}

		private static double Follow(double current, double target, double elapsedMs, double attackMs, double releaseMs)
		{
			// Rising targets use the attack time, falling ones the release. Example: 10 ms with 42
			// ms attack gives alpha about 0.21.
			double tauMs = target > current ? attackMs : releaseMs;
			double alpha = 1.0 - Math.Exp(-Math.Max(0, elapsedMs) / Math.Max(1, tauMs));
			return current + (target - current) * alpha;
		}

		private static double DbFromMeanSquare(double meanSquare)
		{
			// The negated comparison also routes NaN, zero and negatives to negative infinity,
			// which NormalizedDb turns into 0.
			return !(meanSquare > 0) ? double.NegativeInfinity : 10 * Math.Log10(meanSquare);
		}

		private static double NormalizedDb(double value)
		{
			return double.IsFinite(value) ? Clamp01((value - MinDb) / (MaxDb - MinDb)) : 0;
		}

		private static double Clamp01(double value)
		{
			return Math.Max(0, Math.Min(1, double.IsFinite(value) ? value : 0));
		}
	}

	/// <summary>
	/// Frames built by the clock always carry Valid set to true.
	/// </summary>
	private sealed record AudioFrame(long TimeMs, bool Valid, double Rms, double Energy, double Low, double Mid, double High, double Transient, double BeatPulse);
}
