/*
 * Collects per-frame timing samples into fixed-size parallel arrays and reduces them to a
 * serializable summary or a raw trace. AddDetailed does all the storing, and Add forwards to it
 * with no sky publication. Samples are validated and appended in order, and once 32768 are held
 * further samples are dropped and truncated is set. Snapshot copies the filled part of the arrays
 * into a Trace. Finish computes means, nearest-rank percentiles, threshold counts and
 * per-publication averages over the same samples, and neither call resets the collector.
 */
using System;
using System.Runtime.Serialization;

namespace AstralSkies {
	internal sealed class CaptureStatistics {
		/// <summary>
		/// At 60 fps this holds about nine minutes of frames.
		/// </summary>
		private const int Capacity = 32768;
		private readonly double[] frame = new double[Capacity], late = new double[Capacity], camera = new double[Capacity],
			combined = new double[Capacity], worker = new double[Capacity], publish = new double[Capacity];
		private readonly bool[] published = new bool[Capacity];
		private readonly long[] bytes = new long[Capacity];
		private int count;
		private bool truncated;
		internal void Add(double frameMs, double lateMs, double cameraMs, double overlapMs) =>
			AddDetailed(frameMs, lateMs, cameraMs, overlapMs, false, 0, 0, 0);
		internal void AddDetailed(double frameMs, double lateMs, double cameraMs, double overlapMs, bool skyPublished, double workerMs, double publishMs, long uploadedBytes) {
			// The capacity check comes before validation, so once the arrays are full even an
			// invalid sample sets truncated.
			if (count == Capacity) { truncated = true; return; }
			// A frame needs a positive duration. A non-finite or negative timing drops the whole
			// sample without advancing count.
			if (!Finite(frameMs) || !Finite(lateMs) || !Finite(cameraMs) || !Finite(overlapMs) ||
				frameMs <= 0 || lateMs < 0 || cameraMs < 0 || overlapMs < 0) return;
			frame[count] = frameMs; late[count] = lateMs; camera[count] = cameraMs;
			// Overlap is counted in both late and camera time, so it is subtracted once, floored
			// at zero, e.g. late 3, camera 4, overlap 2 gives 5.
			combined[count] = Math.Max(0, lateMs + cameraMs - overlapMs);
			published[count] = skyPublished;
			// Unlike the required timings, a bad worker, publish or byte value is stored as 0
			// instead of dropping the frame.
			worker[count] = Finite(workerMs) && workerMs >= 0 ? workerMs : 0;
			this.publish[count] = Finite(publishMs) && publishMs >= 0 ? publishMs : 0;
			bytes[count] = Math.Max(0L, uploadedBytes);
			count++;
		}
		private static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
		internal Trace Snapshot() {
			// cpuMs receives the combined values; late, camera and byte figures are not part of
			// the trace.
			var trace = new Trace { frameMs = new double[count], cpuMs = new double[count], workerMs = new double[count],
				publishMs = new double[count], skyPublished = new bool[count] };
			Array.Copy(frame, trace.frameMs, count); Array.Copy(combined, trace.cpuMs, count);
			Array.Copy(worker, trace.workerMs, count); Array.Copy(publish, trace.publishMs, count); Array.Copy(published, trace.skyPublished, count); return trace;
		}
		/// <summary>
		/// An empty set gives 0, so Finish works before any frame is added.
		/// </summary>
		private static double Mean(double[] values, int n) { double sum = 0; for (int i = 0; i < n; i++) sum += values[i]; return n > 0 ? sum / n : 0; }
		private static double Percentile(double[] values, int n, double fraction) {
			if (n == 0) return 0;
			double[] copy = new double[n]; Array.Copy(values, copy, n); Array.Sort(copy);
			// Nearest rank on a sorted copy keeps the stored order intact, e.g. with 10 frames
			// 0.95 gives ceil(9.5) - 1 = 9, the largest value.
			return copy[Math.Max(0, (int)Math.Ceiling(fraction * n) - 1)];
		}
		[DataContract]
		internal sealed class Summary {
			[DataMember] public int frames; [DataMember] public bool truncated;
			[DataMember] public double observedFps; [DataMember] public double frameMeanMs; [DataMember] public double frameP95Ms; [DataMember] public double frameP99Ms;
			[DataMember] public double lateMeanMs; [DataMember] public double cameraMeanMs; [DataMember] public double combinedCpuMeanMs; [DataMember] public double combinedCpuP95Ms;
			[DataMember] public double frameMaxMs; [DataMember] public double workerMeanMs; [DataMember] public double publishCpuMeanMs; [DataMember] public double publishedFrameMeanMs;
			[DataMember] public double reusedFrameMeanMs; [DataMember] public double uploadedBytesPerSecond;
			[DataMember] public int framesOverBudget60Fps; [DataMember] public int framesOver33Ms; [DataMember] public int framesOver50Ms; [DataMember] public int skyPublications;
		}
		[DataContract]
		internal sealed class Trace { [DataMember] public double[] frameMs, cpuMs, workerMs, publishMs; [DataMember] public bool[] skyPublished; }
		internal Summary Finish() {
			double mean = Mean(frame, count);
			// observedFps comes from the mean frame time, e.g. a 20 ms mean gives 50 fps.
			var summary = new Summary { frames = count, truncated = truncated, observedFps = mean > 0 ? 1000 / mean : 0,
				frameMeanMs = mean, frameP95Ms = Percentile(frame, count, .95), frameP99Ms = Percentile(frame, count, .99),
				lateMeanMs = Mean(late, count), cameraMeanMs = Mean(camera, count), combinedCpuMeanMs = Mean(combined, count),
				combinedCpuP95Ms = Percentile(combined, count, .95) };
			double publishedFrameSum = 0, reusedFrameSum = 0, workerSum = 0, publishSum = 0, byteSum = 0;
			for (int i = 0; i < count; i++) {
				summary.frameMaxMs = Math.Max(summary.frameMaxMs, frame[i]);
				// 1000/60 is about 16.67 ms. The three thresholds are counted separately, so a 60
				// ms frame counts in all three.
				if (frame[i] > 1000 / 60.0) summary.framesOverBudget60Fps++;
				if (frame[i] > 33) summary.framesOver33Ms++;
				if (frame[i] > 50) summary.framesOver50Ms++;
				// Worker, publish and byte totals are summed only on publishing frames, so their
				// averages are per publication, not per frame.
				if (published[i]) {
					summary.skyPublications++; publishedFrameSum += frame[i]; workerSum += worker[i];
					publishSum += publish[i]; byteSum += bytes[i];
				}
				else reusedFrameSum += frame[i];
			}
			if (summary.skyPublications > 0) { summary.publishedFrameMeanMs = publishedFrameSum / summary.skyPublications;
				summary.workerMeanMs = workerSum / summary.skyPublications; summary.publishCpuMeanMs = publishSum / summary.skyPublications; }
			// Each group mean is guarded, so an empty group stays 0 instead of dividing by zero.
			if (count > summary.skyPublications) summary.reusedFrameMeanMs = reusedFrameSum / (count - summary.skyPublications);
			// Mean times count equals total captured time, e.g. 120 frames of 10 ms with 600000
			// bytes gives 600000 / 1.2 s = 500000 bytes per second.
			if (mean > 0 && count > 0) summary.uploadedBytesPerSecond = byteSum / (mean * count / 1000.0);
			return summary;
		}
	}
}
