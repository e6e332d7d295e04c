/*
 * Each test writes a video through a VideoCreator with 160x120 output into its own temporary
 * directory. It then reads the file back with ffprobe for codec, size and frame count, or decodes
 * it with ffmpeg to raw rgb24 to check pixel colors. The tests cover every codec and container
 * pair in use, fractional input rates, scaling, text drawing, refusal of wrong frames and
 * settings, how ffmpeg failures surface, and the asynchronous mode.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using enCodec = CydeVo.VideoCreatorSettings.enCodec;
using enFormat = CydeVo.VideoCreatorSettings.enFormat;

namespace CydeVo.Tests
{
    /// Writes videos through VideoCreator and reads them back with Debian's ffprobe and ffmpeg
    public class VideoCreatorTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own directory under
        /// the temp path, and parallel tests don't share files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "cydevo-" + Guid.NewGuid().ToString("N"));

        public VideoCreatorTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // One test makes dir the current directory, so the current directory is moved out of
            // it before the recursive delete.
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(dir, true);
        }

        private static VideoCreator NewCreator(bool asynchronous = false)
        {
            var creator = new VideoCreator(asynchronous);
            creator.Settings.OutputSize = new Size(160, 120);
            return creator;
        }

        /// A frame filled with one gray level
        private static Bitmap Frame(int gray, PixelFormat format = PixelFormat.Format32bppArgb, int width = 160, int height = 120)
        {
            var bm = new Bitmap(width, height, format);
            using (Graphics g = Graphics.FromImage(bm))
            {
                g.Clear(Color.FromArgb(gray, gray, gray));
            }
            return bm;
        }

        /// <summary>
        /// Runs the program with -v error put in front of the arguments and returns everything it
        /// wrote to standard output; standard error isn't redirected.
        /// </summary>
        private static byte[] Run(string program, string args)
        {
            var info = new ProcessStartInfo(program, "-v error " + args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            using (var output = new MemoryStream())
            {
                // Standard output is read to the end before WaitForExit, so the child can't stall
                // on a full pipe while the test waits for it to exit.
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                return output.ToArray();
            }
        }

        /// "codec,width,height,frames" of the video stream as ffprobe reads it
        private static string Probe(string file)
        {
            // count_frames makes ffprobe decode the stream to count frames, and csv=p=0 prints
            // only the values separated by commas, such as mjpeg,160,120,10.
            string csv = Encoding.ASCII.GetString(Run("ffprobe", "-select_streams v:0 -count_frames -show_entries stream=codec_name,width,height,nb_read_frames -of csv=p=0 \"" + file + "\""));
            // Only the last non-empty line is kept, and Trim drops a trailing carriage return.
            return csv.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Last().Trim();
        }

        /// All frames of the video decoded to rgb24
        private static byte[] Decode(string file)
        {
            // The output name "-" sends every frame to standard output, back to back, at 3 bytes
            // per pixel.
            return Run("ffmpeg", "-i \"" + file + "\" -f rawvideo -pix_fmt rgb24 -");
        }

        /// Red, green and blue of a pixel in the decoded frames of a 120 rows high video
        private static int[] Pixel(byte[] frames, int frame, int x, int y, int width = 160)
        {
            // Offset of the pixel in bytes: frame 1, x 40, y 110 at width 160 gives (19200 + 17600
            // + 40) * 3 = 110520.
            int at = (frame * 120 * width + y * width + x) * 3;
            return new int[] { frames[at], frames[at + 1], frames[at + 2] };
        }

        [Theory]
        [InlineData(enCodec.MJPEG, enFormat.Avi, PixelFormat.Format32bppArgb, "mjpeg")]
        [InlineData(enCodec.MPEG1, enFormat.Mpeg1, PixelFormat.Format24bppRgb, "mpeg1video")]
        [InlineData(enCodec.MPEG4, enFormat.Mp4, PixelFormat.Format32bppArgb, "mpeg4")]
        [InlineData(enCodec.VP9, enFormat.WebM, PixelFormat.Format32bppArgb, "vp9")]
        [InlineData(enCodec.WMV, enFormat.Mkv, PixelFormat.Format24bppRgb, "wmv2")]
        [InlineData(enCodec.MJPEG, enFormat.Mov, PixelFormat.Format32bppArgb, "mjpeg")]
        [InlineData(enCodec.MPEG4, enFormat.MpegTs, PixelFormat.Format32bppArgb, "mpeg4")]
        public void WritesEachCodecAndContainer(enCodec codec, enFormat format, PixelFormat pixelFormat, string codecName)
        {
            // The extension is the enum name as written, for example out.Mp4.
            string file = Path.Combine(dir, "out." + format);
            var creator = NewCreator();
            creator.Settings.Codec = codec;
            creator.Settings.Format = format;
            creator.Settings.PixelFormat = pixelFormat;
            creator.Initialize(file);
            creator.Start();
            for (int ii = 0; ii < 10; ii++)
            {
                // Each frame has its own gray level, 0 to 180 in steps of 20, and is in the pixel
                // format the settings expect.
                using (Bitmap bm = Frame(ii * 20, pixelFormat))
                {
                    creator.Add(bm);
                }
            }
            creator.Stop();

            // All ten frames must arrive at the output size, with the codec named as ffprobe
            // reports it, for example wmv2 for WMV inside Mkv.
            Assert.Equal(codecName + ",160,120,10", Probe(file));
        }

        [Fact]
        public void FractionalInputRateReplacesExistingFile()
        {
            string file = Path.Combine(dir, "out.avi");
            // A file that isn't a video already sits at the path, and it must be replaced.
            File.WriteAllText(file, "not a video");
            var creator = NewCreator();
            // 24000/1001 is about 23.976 frames per second.
            creator.Settings.InputFrameRate = 24000;
            creator.Settings.InputFrameRateDenom = 1001;
            // The relative name given to Initialize is resolved against this directory.
            Environment.CurrentDirectory = dir;
            creator.Initialize("out.avi");
            creator.Start();
            for (int ii = 0; ii < 24; ii++)
            {
                using (Bitmap bm = Frame(ii * 10))
                {
                    creator.Add(bm);
                }
            }
            creator.Stop();

            // 24 frames at 23.976 fps last 1.001 s: 30 frames at the output's 30 fps
            Assert.Equal("mjpeg,160,120,30", Probe(file));
        }

        [Fact]
        public void InitializeRefusesInvalidSettings()
        {
            string file = Path.Combine(dir, "out.avi");
            var creator = NewCreator();
            creator.Settings.Codec = enCodec.VP9;
            // VP9 isn't a valid combination with the format left at its default, and the refusal
            // must come before any file is created.
            var exc = Assert.Throws<VideoCreator.VideoCreatorException>(() => creator.Initialize(file));
            Assert.Contains("VP9", exc.Message);
            Assert.False(File.Exists(file));

            creator.Settings.Codec = enCodec.MJPEG;
            // A zero denominator is refused with ArgumentOutOfRangeException rather than
            // VideoCreatorException.
            creator.Settings.InputFrameRateDenom = 0;
            Assert.Throws<ArgumentOutOfRangeException>(() => creator.Initialize(file));
        }

        [Theory]
        [InlineData(PixelFormat.Format32bppArgb, 160)]
        [InlineData(PixelFormat.Format24bppRgb, 162)]
        public void AddScalesLargerBitmapDown(PixelFormat pixelFormat, int width)
        {
            string file = Path.Combine(dir, "out.avi");
            var creator = NewCreator();
            creator.Settings.PixelFormat = pixelFormat;
            creator.Settings.OutputSize = new Size(width, 120);
            creator.Initialize(file);
            creator.Start();
            // The source is twice the output in each direction, with the left half blue and the
            // right half lime, so after halving x 40 lies in blue and x 120 lies in lime.
            using (var bm = new Bitmap(width * 2, 240))
            using (Graphics g = Graphics.FromImage(bm))
            {
                g.FillRectangle(Brushes.Blue, 0, 0, width, 240);
                g.FillRectangle(Brushes.Lime, width, 0, width, 240);
                creator.Add(bm, creator.Settings.OutputSize);
                creator.Add(bm, creator.Settings.OutputSize);
                // A target width of 0 is refused, so only the two earlier frames count.
                Assert.Throws<VideoCreator.VideoCreatorException>(() => creator.Add(bm, new Size(0, 120)));
            }
            creator.Stop();

            // 24bpp rows of 162 pixels are padded in memory: the padding must not reach ffmpeg
            Assert.Equal("mjpeg," + width + ",120,2", Probe(file));
            // With 24bpp and width 162, a row holds 486 bytes but is padded to 488, so a stray
            // byte per row would shift the colors checked below.
            byte[] frames = Decode(file);
            int[] left = Pixel(frames, 1, 40, 110, width);
            int[] right = Pixel(frames, 1, 120, 110, width);
            // Blue is expected on the left and lime (0, 255, 0) on the right, with loose bounds to
            // allow for lossy MJPEG.
            Assert.True(left[2] > 200 && left[0] < 50 && left[1] < 50, string.Join(",", left));
            Assert.True(right[1] > 200 && right[0] < 50 && right[2] < 50, string.Join(",", right));
        }

        [Theory]
        [InlineData(PixelFormat.Format32bppArgb)]
        [InlineData(PixelFormat.Format24bppRgb)]
        public void AddDrawsTextInSettingsFontAndColor(PixelFormat pixelFormat)
        {
            string file = Path.Combine(dir, "out.avi");
            var creator = NewCreator();
            creator.Settings.PixelFormat = pixelFormat;
            creator.Settings.TextColor = Color.Red;
            // A 40-point font makes the text large enough to produce well over 100 red pixels.
            creator.Settings.Font = new Font(FontFamily.GenericSansSerif, 40);
            creator.Initialize(file);
            creator.Start();
            using (Bitmap bm = Frame(255, pixelFormat))
            using (Bitmap large = Frame(255, pixelFormat, 320, 240))
            {
                creator.Add(bm, "XX", new Point(80, 0));
                // The second frame is 320x240 and is scaled to 160x120; the check below needs its
                // text right of x 80 in the output as well, so the point counts in output pixels.
                creator.Add(large, creator.Settings.OutputSize, "XX", new Point(80, 0));
            }
            creator.Stop();

            byte[] frames = Decode(file);
            for (int frame = 0; frame < 2; frame++)
            {
                // A pixel counts as red when red is over 180 and green and blue are both under 90,
                // which tolerates compression on a white background.
                Func<int, int, bool> isRed = (x, y) => { int[] p = Pixel(frames, frame, x, y); return p[0] > 180 && p[1] < 90 && p[2] < 90; };
                int redRight = Enumerable.Range(80, 80).Sum(x => Enumerable.Range(0, 120).Count(y => isRed(x, y)));
                int redLeft = Enumerable.Range(0, 80).Sum(x => Enumerable.Range(0, 120).Count(y => isRed(x, y)));
                Assert.True(redRight > 100, "frame " + frame + ": " + redRight + " red pixels");
                // No red left of x 80 shows the text starts at the given point and isn't mirrored
                // or shifted.
                Assert.Equal(0, redLeft);
            }
        }

        [Fact]
        public void FrameChecksRefuseWrongBitmapsAndVideoGoesOn()
        {
            string file = Path.Combine(dir, "out.avi");
            var creator = NewCreator();
            creator.Initialize(file);
            creator.Start();
            using (Bitmap good = Frame(100))
            using (Bitmap narrow = Frame(100, PixelFormat.Format32bppArgb, 100, 120))
            using (Bitmap low = Frame(100, PixelFormat.Format32bppArgb, 160, 100))
            using (Bitmap rgb = Frame(100, PixelFormat.Format24bppRgb))
            {
                // Add throws with a message naming the expected width, height or pixel format.
                Assert.Contains("width should be 160", Assert.Throws<VideoCreator.VideoCreatorException>(() => creator.Add(narrow)).Message);
                Assert.Contains("height should be 120", Assert.Throws<VideoCreator.VideoCreatorException>(() => creator.Add(low)).Message);
                Assert.Contains("should be Format32bppArgb", Assert.Throws<VideoCreator.VideoCreatorException>(() => creator.Add(rgb)).Message);

                // TryAdd refuses the same frames by returning false instead of throwing.
                Assert.False(creator.TryAdd(narrow));
                Assert.False(creator.TryAdd(good, new Size(-1, 120)));
                Assert.False(creator.TryAdd(rgb, "text", Point.Empty));
                // A target of 160x100 doesn't match the 120 pixel output height and is refused.
                Assert.False(creator.TryAdd(good, new Size(160, 100), "text", Point.Empty));
                Assert.True(creator.TryAdd(good));
                Assert.True(creator.TryAdd(good, "text", Point.Empty));
            }
            creator.Stop();

            // Only the two frames TryAdd accepted reach the file, so a refused frame doesn't stop
            // the video.
            Assert.Equal("mjpeg,160,120,2", Probe(file));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FFmpegFailureReachesStop(bool asynchronous)
        {
            // The subdirectory named missing is never created, so ffmpeg can't open the output.
            string file = Path.Combine(dir, "missing", "out.avi");
            var creator = NewCreator(asynchronous);
            creator.Initialize(file);
            creator.Start();
            bool[] added;
            using (Bitmap bm = Frame(100))
            {
                added = Enumerable.Range(0, 20).Select(ii => creator.TryAdd(bm)).ToArray();
            }
            Exception exc = Record.Exception(() => creator.Stop());

            // The synchronous creator reports the failure through at least one false from TryAdd;
            // the asynchronous one accepts all 20 because Add only queues them.
            Assert.Equal(!asynchronous, added.Contains(false));
            // With exc null, the null-conditional fails this check with a mismatch instead of a
            // NullReferenceException.
            Assert.Equal("FFmpegException", exc?.GetType().Name);
            // In both modes the error reaches Stop with the path and the system message.
            Assert.Equal(file + ": No such file or directory", exc.Message);
        }

        [Fact]
        public void AsynchronousCreatorWritesEveryFrameInOrder()
        {
            string file = Path.Combine(dir, "out.avi");
            var creator = NewCreator(true);
            creator.Initialize(file);
            creator.Start();
            using (Bitmap bm = Frame(0))
            using (Graphics g = Graphics.FromImage(bm))
            {
                // One bitmap is redrawn between Adds, so the gray levels, 0 to 228 in steps of 12,
                // come out right only if each frame's pixels are taken when Add is called.
                for (int ii = 0; ii < 20; ii++)
                {
                    g.Clear(Color.FromArgb(ii * 12, ii * 12, ii * 12));
                    creator.Add(bm);
                }
            }
            creator.Stop();

            Assert.Equal("mjpeg,160,120,20", Probe(file));
            byte[] frames = Decode(file);
            for (int ii = 0; ii < 20; ii++)
            {
                // The center pixel of frame ii must be within 4 of its gray level, which checks
                // that no frame is lost, repeated or out of order.
                Assert.InRange(Pixel(frames, ii, 80, 60)[0], ii * 12 - 4, ii * 12 + 4);
            }
        }
    }
}
