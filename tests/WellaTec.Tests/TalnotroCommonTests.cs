using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Talnotro.Common;
using Xunit;
using IdleTimer = Talnotro.Common.Timer;

namespace WellaTec.Tests
{
    public class TalnotroCommonTests
    {
        [Fact]
        public async Task PrintPortListenerReceivesAJobUntilThePrinterClosesAndCanBeCancelled()
        {
            int port = LoopbackHttp.FreePort();
            var listener = new PrintPortListener();
            listener.Start("127.0.0.1", port);
            try
            {
                byte[] job = Enumerable.Range(0, 300000).Select(i => (byte)(i % 251)).ToArray();
                var receiving = listener.ReceiveDataAsync(CancellationToken.None);
                using (var printer = new TcpClient())
                {
                    await printer.ConnectAsync("127.0.0.1", port);
                    var stream = printer.GetStream();
                    await stream.WriteAsync(job, 0, 100000);
                    await Task.Delay(50);
                    Assert.False(receiving.IsCompleted);
                    await stream.WriteAsync(job, 100000, job.Length - 100000);
                }
                Assert.Equal(job, await receiving);

                var cancellation = new CancellationTokenSource();
                var waiting = listener.ReceiveDataAsync(cancellation.Token);
                await Task.Delay(50);
                Assert.False(waiting.IsCompleted);
                cancellation.Cancel();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
            }
            finally
            {
                listener.Stop();
            }
        }

        static byte[] Recorded(string folder, Func<AudioVideoWriter, Task> write, string suffix)
        {
            var writer = new AudioVideoWriter();
            writer.Start(folder, 10);
            try { write(writer).GetAwaiter().GetResult(); }
            finally { writer.Stop(); }
            byte[] bytes = File.ReadAllBytes(Directory.GetFiles(folder, "*" + suffix).Single());
            Directory.Delete(folder, true);
            return bytes;
        }

        static string NewFolder() => Path.Combine(Path.GetTempPath(), "wellatec-test-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void AudioGapsLongerThan10msAreFilledWithALawSilence()
        {
            byte[] a = Enumerable.Repeat((byte)1, 11025).ToArray(), b = Enumerable.Repeat((byte)2, 11025).ToArray(), c = { 3, 3, 3 };
            byte[] audio = Recorded(NewFolder(), async w =>
            {
                await w.WriteAudioFrameAsync(0.5, a);   // half a second late: 11025 bytes of silence
                await w.WriteAudioFrameAsync(1.005, b); // 5 ms behind: written as is
                await w.WriteAudioFrameAsync(3.0, c);   // 1.5 s gap, filled in blocks of at most a second
            }, "_audio.tmp");

            var expected = Enumerable.Repeat((byte)85, 11025).Concat(a).Concat(b).Concat(Enumerable.Repeat((byte)85, 33075)).Concat(c);
            Assert.Equal(expected.ToArray(), audio);
        }

        static List<byte[]> NalUnits(byte[] stream)
        {
            var units = new List<byte[]>();
            int start = -1;
            for (int i = 0; i <= stream.Length; i++)
            {
                bool startCode = i + 4 <= stream.Length && stream[i] == 0 && stream[i + 1] == 0 && stream[i + 2] == 0 && stream[i + 3] == 1;
                if (startCode || i == stream.Length)
                {
                    if (start >= 0) units.Add(stream.Skip(start).Take(i - start).ToArray());
                    start = i + 4;
                    i += 3;
                }
            }
            return units;
        }

        static int FrameNumber(byte[] unit) => ((unit[1] & 1) << 3) | (unit[2] >> 5);

        [Fact]
        public void VideoGapsAreFilledWithNumberedEmptyFramesAndFrameNumbersAreRewritten()
        {
            byte[] pFrame = { 0, 0, 0, 1, 0x41, 0x9B, 0xFF, 0xAA, 0xBB }, sps = { 0, 0, 0, 1, 0x67, 0x42, 0xC0, 0x1E, 0xDA };
            byte[] video = Recorded(NewFolder(), async w =>
            {
                await w.WriteVideoFrameAsync(1.15, pFrame);                  // 12 empty frames at 10 fps, then the frame
                await w.WriteVideoFrameAsync(1.15, sps);                     // SPS as is, numbering restarts
                await w.WriteVideoFrameAsync(1.15, pFrame);
                await w.WriteVideoFrameAsync(1.15, new byte[] { 0, 0, 0, 1, 0x41, 0x9A }); // too short: dropped
                await w.WriteVideoFrameAsync(1.35, pFrame);                  // the frames before took its slot: no gap
            }, "_video.tmp");

            var units = NalUnits(video);
            Assert.Equal(16, units.Count);
            for (int i = 0; i < 12; i++)
            {
                Assert.Equal(new byte[] { 0x41, 0x2A, 0x80, 0x07, 0x08, 0xC0 }, units[i].Take(1).Concat(units[i].Skip(3)));
                Assert.Equal(0x9A, units[i][1] & 0xFE);
                Assert.Equal(i, FrameNumber(units[i]));
            }
            Assert.Equal(new byte[] { 0x41, 0x9B, 0x9F, 0xAA, 0xBB }, units[12]); // frame number 12, other header bits kept
            Assert.Equal(sps.Skip(4), units[13]);
            Assert.Equal(new byte[] { 0x41, 0x9A, 0x1F, 0xAA, 0xBB }, units[14]); // frame number 0
            Assert.Equal(new byte[] { 0x41, 0x9A, 0x3F, 0xAA, 0xBB }, units[15]); // frame number 1
        }

        [Fact]
        public void PpsIsWrittenAsIsAndAnIdrSliceKeepsItsType()
        {
            byte[] pps = { 0, 0, 0, 1, 0x68, 0xCE, 0x3C, 0x80 }, idr = { 0, 0, 0, 1, 0x65, 0x88, 0x1F, 0xAA };
            byte[] video = Recorded(NewFolder(), async w =>
            {
                await w.WriteVideoFrameAsync(0, pps);
                await w.WriteVideoFrameAsync(0, idr);
            }, "_video.tmp");

            Assert.Equal(pps.Concat(idr), video);
        }

        [Fact]
        public async Task FailedConversionKeepsTheRecording()
        {
            string folder = NewFolder();
            var writer = new AudioVideoWriter();
            writer.Start(folder, 10);
            await writer.WriteAudioFrameAsync(0, new byte[22050]);
            await writer.WriteVideoFrameAsync(0.05, new byte[] { 0, 0, 0, 1, 0x41 }); // an empty frame and no SPS: FFmpeg fails
            writer.Stop();
            await writer.ConvertToMp4Async();

            Assert.Equal(2, Directory.GetFiles(folder, "*.tmp").Length);
            Directory.Delete(folder, true);
        }

        sealed class FakeClockTimer : IdleTimer
        {
            int now;
            public int Fired;
            public FakeClockTimer() { Interval = TimeSpan.FromSeconds(5); Elapsed += (s, e) => Fired++; }
            public override void ResetTimer() { base.ResetTimer(); now = lastResetTick; }
            public void Idle(int seconds) { now += seconds * 1000; CheckElapsedTime(); }
            protected override TimeSpan GetElapsedTime() => TimeSpan.FromMilliseconds(now - lastResetTick);
        }

        [Fact]
        public void IdleTimerFiresOncePerIdlePeriod()
        {
            var timer = new FakeClockTimer();
            timer.ResetTimer();
            timer.Idle(4);
            Assert.Equal(0, timer.Fired);
            timer.Idle(2);
            timer.Idle(10);
            Assert.Equal(1, timer.Fired);
            timer.ResetTimer(); // activity starts a new idle period
            timer.Idle(3);
            Assert.Equal(1, timer.Fired);
            timer.Idle(3);
            Assert.Equal(2, timer.Fired);
        }

        [Fact]
        public async Task IdleTimerBackgroundTaskChecksRunningTimersEverySecondUntilCancelled()
        {
            var running = new IdleTimer { Interval = TimeSpan.FromMilliseconds(100) };
            var stopped = new IdleTimer { Interval = TimeSpan.FromMilliseconds(100) };
            int runningFired = 0, stoppedFired = 0;
            running.Elapsed += (s, e) => runningFired++;
            stopped.Elapsed += (s, e) => stoppedFired++;
            running.ResetTimer();
            stopped.ResetTimer();
            stopped.Stop();

            var cancellation = new CancellationTokenSource();
            var tasks = new[] { running.BackgroundTask(cancellation.Token), stopped.BackgroundTask(cancellation.Token) };
            await Task.Delay(2300);
            Assert.Equal(1, runningFired);
            Assert.Equal(0, stoppedFired);
            cancellation.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Task.WhenAll(tasks));
        }
    }
}
