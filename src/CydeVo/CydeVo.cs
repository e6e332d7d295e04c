using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using Branelor.DataStream;

namespace CydeVo
{
    /// Main class for video creation
    public class VideoCreator
    {
        private readonly bool asynchronous;
        public VideoCreatorSettings Settings { get; set; }
        private FFmpegBinaryWrapper ffmpeg;
        private DataQueue<Bitmap> bitmapQueue;

        /// VideoCreatorException
        public class VideoCreatorException : Exception
        {
            public VideoCreatorException(string message) : base(message) { }
        }

        /// Constructor
        public VideoCreator(bool asynchronous = false)
        {
            this.asynchronous = asynchronous;

            Settings = new VideoCreatorSettings();
            if(asynchronous)
            {
                bitmapQueue = new DataQueue<Bitmap>();
                bitmapQueue.EvtData += OnNewBitmap;
                bitmapQueue.EvtState += OnQueueState;
            }
        }

        /// <summary>
        /// In asynchronous mode ffmpeg is stopped here, when the queue reports Closing. Stop only
        /// finishes the queue.
        /// </summary>
        void OnQueueState(object sender, DataQueueState e)
        {
            if(e.State == enDataQueueState.Closing)
            {
                this.ffmpeg?.Stop();
            }
        }

        /// <summary>
        /// Receives the clone made in Add, which nothing else holds, so it is disposed here once
        /// written.
        /// </summary>
        void OnNewBitmap(object sender, Bitmap bm)
        {
            WriteToFfmpeg(bm);
            bm.Dispose();
        }

        /// Initialize the video creator (create command line args string for ffmpeg)
        public void Initialize(string fileName)
        {
            // ffmpeg runs in its own folder: give it the file that is meant here
            fileName = Path.GetFullPath(fileName);
            // The arguments carry no -y overwrite option, so an existing file is removed
            // beforehand.
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            // Validate format/codec combination
            if (!CodecFormatChecker.IsValidCombination(Settings.Codec, Settings.Format))
            {
                throw new VideoCreatorException("Combination of codec " + Settings.Codec.ToString() + " with file format " + Settings.Format.ToString() + " is not valid!");
            }

            // Throws ArgumentOutOfRangeException for an unsupported bitmap pixel format or a frame
            // rate denominator below 1.
            var commandLineArgs = CommandLineArgumentCreator.MakeCommandLineArgs(Settings, fileName);

            // Check if ffmpeg.exe exists
            string ffmpegExeLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
            // ffmpeg.exe is looked up only in the application's base directory.
            if (!File.Exists(ffmpegExeLocation))
            {
                throw new VideoCreatorException("FFmpeg.exe not found!");
            }

            // Create the ffmpeg wrapper
            this.ffmpeg = new FFmpegBinaryWrapper(ffmpegExeLocation, commandLineArgs);
        }

        /// Starts writing video frames to the ffmpeg process
        public void Start()
        {
            if(this.asynchronous) { this.bitmapQueue.Start(); }
            this.ffmpeg?.Start();
        }

        /// Convenience function to wrap exceptions and add the bitmap to the video directly,
        /// while returning false if the add operation failed.
        public bool TryAdd(Bitmap bm)
        {
            // On failure the message goes to the console, false is returned and no frame is
            // written.
            try
            {
                Add(bm);
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                return false;
            }
            return true;
        }

        /// Convenience function to wrap exceptions and add the bitmap to the video directly,
        /// while returning false if the add operation failed.
        public bool TryAdd(Bitmap bm, Size newSize)
        {
            try
            {
                Add(bm, newSize);
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                return false;
            }
            return true;
        }

        /// Convenience function to wrap exceptions and add the bitmap to the video directly,
        /// while returning false if the add operation failed.
        public bool TryAdd(Bitmap bm, string text, Point position)
        {
            try
            {
                Add(bm, text, position);
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                return false;
            }
            return true;
        }

        /// Convenience function to wrap exceptions and add the bitmap to the video directly,
        /// while returning false if the add operation failed.
        public bool TryAdd(Bitmap bm, Size newSize, string text, Point position)
        {
            try
            {
                Add(bm, newSize, text, position);
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                return false;
            }
            return true;
        }

        /// Add the given bitmap as a frame to the outputfile.
        /// The bitmap size and pixel format must match the settings.
        public void Add(Bitmap bm)
        {
            // The size and pixel format must match exactly, because ffmpeg reads fixed-size raw
            // frames and any mismatch would shift every later frame.
            if (bm.Width != Settings.OutputSize.Width)
            {
                throw new VideoCreatorException("Bitmap width should be " + Settings.OutputSize.Width.ToString() + ", is " + bm.Width.ToString());
            }
            if (bm.Height != Settings.OutputSize.Height)
            {
                throw new VideoCreatorException("Bitmap height should be " + Settings.OutputSize.Height.ToString() + ", is " + bm.Height.ToString());
            }
            if (bm.PixelFormat != Settings.PixelFormat)
            {
                throw new VideoCreatorException("Bitmap pixel format should be " + Settings.PixelFormat.ToString() + ", is " + bm.PixelFormat.ToString());
            }

            if (this.asynchronous)
            {
                // The clone lets the caller reuse or dispose bm as soon as Add returns.
                // OnNewBitmap disposes the clone after writing it.
                var bmClone = bm.Clone(new Rectangle(0, 0, bm.Width, bm.Height), bm.PixelFormat);
                this.bitmapQueue.Add(bmClone);
            }
            else
            {
                WriteToFfmpeg(bm);
            }
        }

        /// <summary>
        /// Sends the frame repeat times in a single write. Every caller shown uses the default of
        /// 1.
        /// </summary>
        private void WriteToFfmpeg(Bitmap bm, int repeat = 1)
        {
            // Convert Bitmap directly to byte array of correct pixel format expected by ffmpeg.
            // SIDENOTE: This is exceptionally fast compared to e.g. saving bitmap to memory as
            // png and then take the bytes from memory to e.g. write them to a file.
            BitmapData bitmapData = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height), ImageLockMode.ReadOnly, bm.PixelFormat);
            // Rows are copied one by one: ffmpeg expects them without the padding at the end of each row
            int rowLength = bm.Width * Image.GetPixelFormatSize(bm.PixelFormat) / 8;
            // At 640x480 and 32bpp, rowLength is 2560 and the buffer holds 1,228,800 bytes.
            byte[] rgbValues = new byte[rowLength * bm.Height];
            for (int row = 0; row < bm.Height; row++)
            {
                // Each row starts at Scan0 plus row times Stride. Only the first rowLength bytes
                // are taken, which drops the padding. For example, 641 pixels at 24bpp gives
                // rowLength 1923 and Stride 1924.
                Marshal.Copy(bitmapData.Scan0 + row * bitmapData.Stride, rgbValues, row * rowLength, rowLength);
            }
            // Unlocked before writing, so the bitmap is not held locked while the pipe write
            // blocks.
            bm.UnlockBits(bitmapData);

            // If desired, repeat the written data several times (repeat count)
            if (repeat > 1)
            {
                // For example, repeat 3 of a 1,228,800 byte frame gives 3,686,400 bytes sent in
                // one write.
                byte[] repeatValues = new byte[rgbValues.Length * repeat];
                for (int ii = 0; ii < repeat; ii++)
                {
                    System.Array.Copy(rgbValues, 0, repeatValues, ii * rgbValues.Length, rgbValues.Length);
                }
                ffmpeg?.Write(repeatValues, 0, repeatValues.Length);
            }
            else
            {
                // just a single write
                ffmpeg?.Write(rgbValues, 0, rgbValues.Length);
            }
        }

        /// Add the given bitmap as a frame to the output file.
        /// The bitmap will be resized to the specified new size.
        /// The resulting bitmap size and current pixel format must match the settings.
        /// This makes it possible to scale a larger bitmap down to the desired output size.
        public void Add(Bitmap bm, Size newSize)
        {
            // Checked here so that a zero or negative size gives a VideoCreatorException rather
            // than an error from the Bitmap constructor.
            if (newSize.Width <= 0 || newSize.Height <= 0)
            {
                throw new VideoCreatorException("New Bitmap size has to be positive");
            }

            // The target uses Settings.PixelFormat, so the format check in Add passes whatever the
            // source format is. newSize must still equal OutputSize.
            using (Bitmap bmResized = new Bitmap(newSize.Width, newSize.Height, Settings.PixelFormat))
            {
                using (Graphics g = Graphics.FromImage(bmResized))
                {
                    g.InterpolationMode = Settings.InterpolationMode;
                    // Half samples at pixel centres, which avoids a half-pixel shift at the edges
                    // when scaling.
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(bm, new Rectangle(0, 0, bmResized.Width, bmResized.Height));
                }
                Add(bmResized);
            }
        }

        /// Add the given bitmap as a frame to the outputfile.
        /// The bitmap size and pixel format must match the settings.
        /// The text is drawn on top of the bitmap at position.
        public void Add(Bitmap bm, string text, Point position)
        {
            // Draws directly onto the caller's bitmap, so the caller's image keeps the text
            // afterwards.
            using (Graphics g = Graphics.FromImage(bm))
            {
                using (SolidBrush brush = new SolidBrush(Settings.TextColor))
                {
                    g.DrawString(text, Settings.Font, brush, position.X, position.Y);
                }
            }
            Add(bm);
        }

        /// Add the given bitmap as a frame to the output file.
        /// The bitmap will be resized to the specified new size.
        /// The resulting bitmap size and current pixel format must match the settings.
        /// This makes it possible to scale a larger bitmap down to the desired output size.
        /// The text is drawn on top of the bitmap at position.
        public void Add(Bitmap bm, Size newSize, string text, Point position)
        {
            if (newSize.Width <= 0 || newSize.Height <= 0)
            {
                throw new VideoCreatorException("New Bitmap size has to be positive");
            }

            using (Bitmap bmResized = new Bitmap(newSize.Width, newSize.Height, Settings.PixelFormat))
            {
                using (Graphics g = Graphics.FromImage(bmResized))
                {
                    g.InterpolationMode = Settings.InterpolationMode;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(bm, new Rectangle(0, 0, bmResized.Width, bmResized.Height));
                }
                // Text is drawn after resizing, so position and font size are in output pixels.
                Add(bmResized, text, position);
            }
        }

        /// Must be called to finish writing to end of file
        public void Stop()
        {
            // In asynchronous mode this only finishes the queue. OnQueueState then stops ffmpeg.
            if(this.asynchronous)
            {
                this.bitmapQueue.Finish();
            }
            else
            {
                this.ffmpeg?.Stop();
            }
        }
    }
}
