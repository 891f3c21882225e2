/*
 * Checks speech rows end to end. The program speaks text into a WAV, caches it under recfilepath,
 * and sends it to the device listener as a 0x2c frame naming the target path, one 0x2e frame and
 * 500-byte 0x2d blocks. The last test calls the two speech methods directly on the form's thread
 * and rebuilds the expected 32 kHz output from the 16 kHz one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace voice_rec.Tests
{
    /// <summary>语音: and 语音库: rows spoken by the speech engine and sent as WAV files.</summary>
    [Collection("program")]
    public class SpeechTests
    {
        private ProgramFixture p;
        public SpeechTests(ProgramFixture p) { this.p = p; }

        /// <summary>
        /// Decodes GBK text from byte 8 onward, leaving off the frame's last three bytes.
        /// </summary>
        private static string Target(byte[] begin) { return Encoding.GetEncoding("GBK").GetString(begin, 8, begin.Length - 11); }

        [Fact]
        public void VoiceRowIsSpokenIntoAWavSentToTheDeviceAndCached()
        {
            string wav = p.Get<string>("recfilepath") + "\\WAVLIB\\欢迎光临.wav";
            File.Delete(wav);
            using (DeviceListener device = new DeviceListener())
            {
                string id = p.Queue("语音:欢迎光临");
                Assert.Equal("已发/成功", p.Finished(id, 60));
                byte[] file = File.ReadAllBytes(wav);
                Assert.Equal("RIFF", Encoding.ASCII.GetString(file, 0, 4));
                // A 44-byte header is assumed: the sample rate at offset 24, and the data size at
                // offset 40, which must equal the file length minus 44.
                Assert.Equal(16000, BitConverter.ToInt32(file, 24));
                Assert.Equal(file.Length - 44, BitConverter.ToInt32(file, 40));
                Assert.True(file.Length > 16000);

                Assert.Equal("2:\\PLAY.WAV", Target(device.Wait(0x2c).Single()));
                Assert.Single(device.Wait(0x2e));
                // One block per 500 bytes, rounded up; for example, 20,001 bytes need 41 blocks.
                List<byte[]> blocks = device.Wait(0x2d, (file.Length + 499) / 500);
                // Each block's payload starts at byte 8 and is bytes 4-5 minus 10 long; joined in
                // order, the payloads must rebuild the file exactly.
                Assert.Equal(file, blocks.SelectMany(b => b.Skip(8).Take(b[4] * 256 + b[5] - 10)));

                DateTime made = File.GetLastWriteTime(wav);
                id = p.Queue("语音:欢迎光临");
                Assert.Equal("已发/成功", p.Finished(id, 60));
                // The cached WAV is reused rather than rewritten, yet it is still sent, so a
                // second 0x2e frame arrives.
                Assert.Equal(made, File.GetLastWriteTime(wav));
                Assert.Equal(2, device.Wait(0x2e, 2).Count);
            }
        }

        [Fact]
        public void LibraryRowFillsTheDevicesLibrary()
        {
            using (DeviceListener device = new DeviceListener())
            {
                string id = p.Queue("语音库:请稍等");
                Assert.Equal("已发/成功", p.Finished(id, 60));
                Assert.Equal("2:\\WAVLIB\\请稍等.wav", Target(device.Wait(0x2c).Single()));
            }
            // With no device to take the file, the row keeps the failure of the transfer.
            string failed = p.Queue("语音库:请稍等");
            // Once the listener is disposed, the row must end as 失败 with 发送文件头失败.
            Assert.Equal("失败/发送文件头失败", p.Finished(failed, 60));
        }

        [Fact]
        public void TextTheEngineRefusesSendsNothing()
        {
            using (DeviceListener device = new DeviceListener())
            {
                string id = p.Queue("语音:");
                // Empty text must give the cloud failure and send no frame at all.
                Assert.Equal("已发/云端获取数据失败", p.Finished(id));
                Assert.Empty(device.Frames);
            }
        }

        [Fact]
        public void Speech32kTrimsSilenceAndDoublesEachSample()
        {
            string path16 = Path.Combine(Path.GetTempPath(), "voice_rec_16k.wav");
            string path32 = Path.Combine(Path.GetTempPath(), "voice_rec_32k.wav");
            string doparams = p.Get<string>("tts_params");
            Assert.Equal(0, p.Call("text_to_speech", "你好", path16, doparams));
            Assert.Equal(0, p.Call("text_to_speech_32k", "你好", path32, doparams));

            short[] pcm = Samples(File.ReadAllBytes(path16));
            // Leading samples are dropped while both a sample and the next one are under 10 in
            // magnitude, and the end is trimmed the same way from the back.
            int begin = 0, end = pcm.Length - 1;
            while (begin + 1 < pcm.Length && Math.Abs((int)pcm[begin + 1]) < 10 && Math.Abs((int)pcm[begin]) < 10) begin++;
            while (end > 1 && Math.Abs((int)pcm[end - 1]) < 10 && Math.Abs((int)pcm[end]) < 10) end--;
            List<short> expected = new List<short>();
            int previous = 0;
            for (int i = begin; i <= end; i++)
            {
                // Each kept sample is preceded by its average with the previous sample, starting
                // from 0; for example, 100, 200 become 50, 100, 150, 200.
                expected.Add((short)((previous + pcm[i]) / 2));
                expected.Add(pcm[i]);
                previous = pcm[i];
            }

            byte[] file = File.ReadAllBytes(path32);
            Assert.Equal(32000, BitConverter.ToInt32(file, 24));
            Assert.Equal(expected.Count * 2, BitConverter.ToInt32(file, 40));
            Assert.Equal(expected, Samples(file));
            // Fewer than twice the original sample count shows that some silence was trimmed.
            Assert.True(expected.Count < pcm.Length * 2);
        }

        private static short[] Samples(byte[] wav)
        {
            // Reads the bytes after the 44-byte header as 16-bit samples; an odd trailing byte is
            // dropped.
            short[] samples = new short[(wav.Length - 44) / 2];
            Buffer.BlockCopy(wav, 44, samples, 0, samples.Length * 2);
            return samples;
        }
    }
}
