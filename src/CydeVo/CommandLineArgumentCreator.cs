/*
 * Builds the single argument string handed to ffmpeg so that it reads raw frames from standard
 * input and encodes them into the requested file. MakeCommandLineArgs joins an input part, built
 * from frame rate, pixel format and frame size, with an output part built from codec, quality and
 * output frame rate. It then appends the container name and the quoted path. Small switch helpers
 * translate the settings' enums into ffmpeg names. Each throws ArgumentOutOfRangeException for a
 * value it has no case for, so an unsupported setting fails here, before the ffmpeg wrapper is
 * created.
 */
using System;
using System.Drawing.Imaging;

namespace CydeVo
{
    static class CommandLineArgumentCreator
    {
        /// Make command line arguments for ffmpeg based on given settings
        internal static string MakeCommandLineArgs(VideoCreatorSettings settings, string outputFile)
        {
            // ffmpeg applies options to the next file named, so input options must precede -i and
            // output options must precede the output path; the two parts are built separately to
            // keep that order.
            var inputArgs = MakeInputArgs(settings);
            var outputArgs = MakeOutputArgs(settings);

            // rawvideo with input "-" makes ffmpeg read headerless pixel bytes from standard
            // input. Because the data has no header, -r, -pix_fmt and -video_size are the only way
            // ffmpeg learns how to cut the stream into frames.
            var commandLineArgs = "-f rawvideo " + inputArgs + "-i \"-\" ";
            // Naming the container with -f means the file extension does not choose the muxer.
            var outputFormatString = GetOutputFormatString(settings.Format);
            // The path is quoted so one containing spaces stays a single argument. With default
            // settings the result is -f rawvideo  -r 30 -pix_fmt bgra -video_size 640x480 -i "-"
            // -f avi -qscale 3 -c:v mjpeg -vf "fps=30,format=yuvj420p" followed by the quoted
            // path.
            commandLineArgs += "-f " + outputFormatString + outputArgs + " \"" + outputFile + "\"";
            return commandLineArgs;
        }

        /// Make the argument part for the input format
        private static string MakeInputArgs(VideoCreatorSettings settings)
        {
            // Starting with a space keeps this part separated from the text it is appended to.
            string commandLineArgs = " ";
            commandLineArgs += "-r " + GetInputFrameRateString(settings.InputFrameRate, settings.InputFrameRateDenom) + " ";
            commandLineArgs += "-pix_fmt " + GetInputPixelFormatString(settings.PixelFormat) + " ";
            commandLineArgs += "-video_size ";
            // The size must equal that of the bitmaps written, since ffmpeg slices the byte stream
            // by width times height times bytes per pixel; 640x480 bgra frames are 1,228,800 bytes
            // each.
            commandLineArgs += settings.OutputSize.Width.ToString() + "x" + settings.OutputSize.Height.ToString() + " ";
            return commandLineArgs;
        }

        /// Make the argument part for the output format
        private static string MakeOutputArgs(VideoCreatorSettings settings)
        {
            string commandLineArgs = " ";
            commandLineArgs += GetQualityString(settings.Codec) + " ";
            commandLineArgs += "-c:v " + GetCodecString(settings.Codec) + " ";
            // The fps filter converts the input rate to OutputFrameRate by dropping or duplicating
            // frames. Example: 24 in and 30 out repeats about one frame in four.
            commandLineArgs += "-vf \"fps=" + settings.OutputFrameRate.ToString();
            // format converts to the codec's YUV layout within the same filter chain, so the
            // closing quote comes only after it.
            commandLineArgs += ",format=" + GetOutputPixelFormatString(settings.Codec) + "\" ";

            // Only MPEG transport streams get service metadata; no trailing space is needed
            // because MakeCommandLineArgs adds one before the path.
            if (settings.Format == VideoCreatorSettings.enFormat.MpegTs)
            {
                commandLineArgs += "-metadata service_provider=\"Example Instruments GmbH\" ";
                commandLineArgs += "-metadata service_name=\"CydeVo\"";
            }
            return commandLineArgs;
        }

        /// Get output pixel format string expected by ffmpeg from enum
        private static string GetOutputPixelFormatString(VideoCreatorSettings.enCodec codec)
        {
            // ffmpeg YUV pixel format conversion https://github.com/FFmpeg/FFmpeg/blob/master/libavutil/pixfmt.h
            switch (codec)
            {
                case VideoCreatorSettings.enCodec.MPEG1:
                case VideoCreatorSettings.enCodec.MPEG4:
                case VideoCreatorSettings.enCodec.VP9:
                case VideoCreatorSettings.enCodec.WMV:
                    // These encoders receive 4:2:0 subsampled YUV with limited range.
                    return "yuv420p";

                case VideoCreatorSettings.enCodec.MJPEG:
                    // MJPEG gets yuvj420p, the full-range JPEG variant of 4:2:0.
                    return "yuvj420p";

                default:
                    // Reached only for enCodec values outside the named members, such as a cast
                    // integer.
                    throw new ArgumentOutOfRangeException("codec", codec, null);
            }
        }

        /// Get quality configuration specific to codec
        private static string GetQualityString(VideoCreatorSettings.enCodec codec)
        {
            switch (codec)
            {
                case VideoCreatorSettings.enCodec.MPEG1:
                case VideoCreatorSettings.enCodec.MPEG4:
                case VideoCreatorSettings.enCodec.MJPEG:
                case VideoCreatorSettings.enCodec.WMV:
                    // A fixed quantizer of 3 on ffmpeg's 1 to 31 scale, where lower means higher
                    // quality.
                    return "-qscale 3";

                // VP9 uses constant-quality mode instead of qscale; -speed 1 favors compression
                // over encoding time, and alternate reference frames use the 25-frame lookahead
                // set by -lag-in-frames.
                case VideoCreatorSettings.enCodec.VP9:
                    // The plain -crf 20 parameter lead to bad quality output (seems very blurry), 
                    // so we need the additional parameter "-b:v 0"
                    // according to https://code.google.com/p/webm/wiki/EncodingForWebM
                    return "-crf 20 -b:v 0 -speed 1 -auto-alt-ref 1 -lag-in-frames 25";

                default:
                    throw new ArgumentOutOfRangeException("codec", codec, null);
            }
        }

        /// Convert frame rate ints to input frame rate string expected by ffmpeg
        private static string GetInputFrameRateString(int frameRate, int frameRateDenom)
        {
            string frameRateString = "";
            // A denominator of 1 gives a plain integer, for example 30.
            if (frameRateDenom == 1)
            {
                frameRateString += frameRate.ToString();
            }
            else if (frameRateDenom > 1)
            {
                // Larger denominators produce a rational that ffmpeg reads exactly: 24000 and 1001
                // become 24000/1001.
                frameRateString += frameRate.ToString() + "/" + frameRateDenom.ToString();
            }
            else
            {
                // Zero or negative denominators are rejected; the numerator itself is not checked.
                throw new ArgumentOutOfRangeException("frameRateDenom", "FrameRateDenom can not be smaller than 1!");
            }
            return frameRateString;
        }

        /// Get input pixel format string expected by ffmpeg from enum
        private static string GetInputPixelFormatString(PixelFormat format)
        {
            switch (format)
            {
                // GDI+ stores 24bpp pixels in memory as blue, green, red bytes, so ffmpeg must
                // read bgr24 rather than rgb24.
                case PixelFormat.Format24bppRgb:
                    // https://libav.org/doxygen/master/pixfmt_8h.html
                    // AV_PIX_FMT_BGR24,     ///< packed RGB 8:8:8, 24bpp, BGRBGR...
                    return "bgr24";

                // Format32bppArgb is little-endian ARGB, so its bytes in memory run blue, green,
                // red, alpha.
                case PixelFormat.Format32bppArgb:
                    // https://libav.org/doxygen/master/pixfmt_8h.html
                    // AV_PIX_FMT_BGRA,      ///< packed BGRA 8:8:8:8, 32bpp, BGRABGRA...
                    return "bgra";

                default:
                    // Any other bitmap pixel format is rejected, so Settings.PixelFormat must be
                    // one of these two.
                    throw new ArgumentOutOfRangeException("format", format, null);
            }
        }

        /// Get the ffmpeg codec string from our codec enum
        private static string GetCodecString(VideoCreatorSettings.enCodec codec)
        {
            switch (codec)
            {
                case VideoCreatorSettings.enCodec.MPEG1:
                    return "mpeg1video";
                case VideoCreatorSettings.enCodec.MPEG4:
                    return "mpeg4";
                case VideoCreatorSettings.enCodec.MJPEG:
                    return "mjpeg";
                case VideoCreatorSettings.enCodec.VP9:
                    // VP9 is encoded through the libvpx encoder.
                    return "libvpx-vp9";
                case VideoCreatorSettings.enCodec.WMV:
                    // WMV maps to ffmpeg's wmv2 encoder.
                    return "wmv2";
                default:
                    throw new ArgumentOutOfRangeException("codec", codec, null);
            }
        }

        /// Get the ffmpeg format string from our format enum
        private static string GetOutputFormatString(VideoCreatorSettings.enFormat format)
        {
            switch (format)
            {
                case VideoCreatorSettings.enFormat.Avi:
                    return "avi";
                case VideoCreatorSettings.enFormat.WebM:
                    return "webm";
                case VideoCreatorSettings.enFormat.Mkv:
                    // ffmpeg calls the Matroska muxer matroska and the MPEG-1 program stream muxer
                    // mpeg, so these two differ from the enum names.
                    return "matroska";
                case VideoCreatorSettings.enFormat.Mpeg1:
                    return "mpeg";
                case VideoCreatorSettings.enFormat.Mp4:
                    return "mp4";
                case VideoCreatorSettings.enFormat.Mov:
                    return "mov";
                case VideoCreatorSettings.enFormat.MpegTs:
                    return "mpegts";
                default:
                    throw new ArgumentOutOfRangeException("format", format, null);
            }
        }
    }
}
