using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace CydeVo
{
    /// Settings for the CydeVo.
    public class VideoCreatorSettings
    {
        /// Frame rate of the input (e.g. 24 fps), will be converted to specified output frame rate
        public int InputFrameRate { get; set; }
        /// Denominator of the input frame rate, e.g. for frame rate = 24000 and denominator = 1001 the input frame rate will be 24000/1001 = 23.976
        public int InputFrameRateDenom { get; set; }
        /// Frame rate of the output video (e.g 25 fps)
        public int OutputFrameRate { get; set; }

        /// Size of the output
        public Size OutputSize { get; set; }
        /// Pixel format of the bitmaps passed to the VideoCreator. The output will have another, codec specific pixel format.
        public PixelFormat PixelFormat { get; set; }
        /// Codec for the video
        public enCodec Codec { get; set; }
        /// Format / container of the video
        public enFormat Format { get; set; }

        /// Interpolation quality to be used when rescaling an image
        public InterpolationMode InterpolationMode { get; set; }
        /// Font used for adding text to image
        public Font Font { get; set; }
        /// Color used for adding text to image
        public Color TextColor { get; set; }

        /// Codec types available
        public enum enCodec
        {
            MPEG1,
            MPEG4,
            MJPEG,
            VP9,
            WMV
        }

        /// Format / file container types available
        public enum enFormat
        {
            Avi,
            WebM,
            Mkv,
            Mpeg1,
            Mp4,
            Mov,
            MpegTs
        }

        /// Constructor. Sets default values.
        public VideoCreatorSettings()
        {
            // The defaults give MJPEG in AVI at 640x480, 30 fps in and out. That pair is in
            // validCodecs, so Initialize accepts the settings unchanged.
            InputFrameRate = 30;
            // Must be at least 1. The value 1 makes the input rate the plain integer
            // InputFrameRate.
            InputFrameRateDenom = 1;
            OutputFrameRate = 30;
            OutputSize = new Size(640, 480);
            // Only Format32bppArgb and Format24bppRgb can be turned into an ffmpeg input pixel
            // format.
            PixelFormat = PixelFormat.Format32bppArgb;
            Codec = enCodec.MJPEG;
            Format = enFormat.Avi;
            InterpolationMode = InterpolationMode.NearestNeighbor;
            Font = new Font(FontFamily.GenericSansSerif, 12);
            TextColor = Color.Black;
        }
    }
}
