/*
 * Command-line example that draws 48 frames of a red ball crossing a white picture from left to
 * right and writes them through VideoCreator to the file named by the first argument. Optional
 * codec and format names go into the settings before Initialize, Start, one Add per frame and
 * Stop, in that order. Exit code 2 means too few arguments, 1 means any exception, whose message
 * is printed, and 0 means success.
 */
using System;
using System.Drawing;

namespace CydeVo.Example
{
    /// Writes a short video of a moving ball: OUTPUT [CODEC FORMAT] [async]
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: OUTPUT [CODEC FORMAT] [async]");
                return 2;
            }
            // The flag counts only after the first argument, since index 0 is always the output
            // path; an output file named async stays a path.
            var creator = new VideoCreator(Array.IndexOf(args, "async") > 0);
            try
            {
                // Codec and format are only taken as a pair, and Enum.Parse throws on an unknown
                // name, which the catch turns into exit code 1.
                if (args.Length >= 3 && args[1] != "async")
                {
                    creator.Settings.Codec = (VideoCreatorSettings.enCodec)Enum.Parse(typeof(VideoCreatorSettings.enCodec), args[1]);
                    creator.Settings.Format = (VideoCreatorSettings.enFormat)Enum.Parse(typeof(VideoCreatorSettings.enFormat), args[2]);
                }
                creator.Initialize(args[0]);
                creator.Start();

                // Frames are drawn at twice the output size and scaled down by Add
                const int frameCount = 48;
                using (var bm = new Bitmap(creator.Settings.OutputSize.Width * 2, creator.Settings.OutputSize.Height * 2))
                using (var g = Graphics.FromImage(bm))
                {
                    for (int ii = 0; ii < frameCount; ii++)
                    {
                        g.Clear(Color.White);
                        // The left edge moves by a 48th of the width each frame, from 0 up to
                        // 47/48 of the width, and the ball's diameter is a third of the height.
                        g.FillEllipse(Brushes.Red, ii * bm.Width / frameCount, bm.Height / 3, bm.Height / 3, bm.Height / 3);
                        creator.Add(bm, creator.Settings.OutputSize, "Frame " + (ii + 1), new Point(10, 10));
                    }
                }
                creator.Stop();
                Console.WriteLine("Wrote " + frameCount + " frames to " + args[0]);
                return 0;
            }
            catch (Exception exc)
            {
                Console.Error.WriteLine(exc.Message);
                return 1;
            }
        }
    }
}
