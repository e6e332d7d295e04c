/*
 * Answers which video codec can be written into which container format, and offers fixed lists of
 * pairs meant for particular players. A private static dictionary, declared at the end of the
 * class, maps each of the seven formats to the codecs it accepts. IsValidCombination,
 * GetValidFormats and GetValidCodecs all read from that table. The player lists are built fresh on
 * each call and do not consult it, though every pair in them does appear in the table and so
 * passes IsValidCombination. Nothing in the class changes the table after it is built.
 */
using System.Collections.Generic;
using System.Linq;

namespace CydeVo
{
    /// Contains static helper methods to check the validity of codec / format combinations.
    public static class CodecFormatChecker
    {
        /// Checks if the given combination of codec and format is valid
        public static bool IsValidCombination(VideoCreatorSettings.enCodec codec, VideoCreatorSettings.enFormat format)
        {
            // ContainsKey is tested first, so a format with no entry yields false rather than a
            // KeyNotFoundException from the indexer. Example: MJPEG with Mov finds {MJPEG, MPEG4}
            // and returns true, while VP9 with Avi finds {MJPEG, MPEG1, MPEG4, WMV} and returns
            // false.
            return validCodecs.ContainsKey(format) && validCodecs[format].Contains(codec);
        }

        /// Returns a list of valid formats for a given codec or an empty list if there is none
        public static List<VideoCreatorSettings.enFormat> GetValidFormats(VideoCreatorSettings.enCodec codec)
        {
            // Inverts the table by scanning every entry and keeping the formats whose codec array
            // contains the codec. Example: VP9 appears only under Mkv and WebM, so those two are
            // returned; MPEG4 gives Avi, Mkv, Mov, Mp4 and MpegTs. A codec found in no array
            // yields an empty list, never null, and the order follows dictionary enumeration.
            return validCodecs.Where(x => x.Value.Contains(codec)).Select(x => x.Key).ToList();
        }

        /// Returns a list of valid codec for a given format
        public static List<VideoCreatorSettings.enCodec> GetValidCodecs(VideoCreatorSettings.enFormat format)
        {
            // Unlike IsValidCombination, this indexes directly, so a format value without an entry
            // throws KeyNotFoundException; every named enFormat member has one. ToList copies the
            // array, so a caller changing the list does not alter the shared table. Example: Mov
            // returns MJPEG and MPEG4.
            return validCodecs[format].ToList();
        }

        /// Return a list of codecs and formats that are supported on the Microsoft Edge and Chrome browsers
        /// https://html.spec.whatwg.org/multipage/media.html#the-video-element
        public static List<System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>>
            GetBrowserCompatibleCombinations(bool firefoxCompatibleOnly = false)
        {
            // A new list is built on each call, so callers may modify the result freely.
            var supportedCombinations = new List<System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>>();
            // VP9 in WebM is the one pair returned whatever the flag is.
            supportedCombinations.Add(new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.VP9, VideoCreatorSettings.enFormat.WebM));
            // With the flag true only VP9/WebM is returned; with the default false VP9/Mkv is
            // added as well, giving two pairs.
            if (!firefoxCompatibleOnly)
            {
                supportedCombinations.Add(new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.VP9, VideoCreatorSettings.enFormat.Mkv));
            }
            return supportedCombinations;
        }

        /// Return a list of codecs and formats that are supported by Windows 7 Media Player.
        /// https://support.microsoft.com/en-us/help/14087/windows-media-player-file-and-format-support
        public static List<System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>>
            GetWin7CompatibleCombinations()
        {
            // Nine fixed pairs: MJPEG, MPEG4 and WMV in Avi, MJPEG and MPEG4 in Mov, MPEG4 in Mp4,
            // and MPEG1 in Mp4, Mpeg1 and MpegTs.
            return new List<System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>>
            {
                new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MJPEG, VideoCreatorSettings.enFormat.Avi),
                new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MJPEG, VideoCreatorSettings.enFormat.Mov),
                new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MPEG1, VideoCreatorSettings.enFormat.Mp4),
                new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MPEG1, VideoCreatorSettings.enFormat.Mpeg1),
                new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MPEG1, VideoCreatorSettings.enFormat.MpegTs),
                new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MPEG4, VideoCreatorSettings.enFormat.Avi),
                new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MPEG4, VideoCreatorSettings.enFormat.Mov),
                new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MPEG4, VideoCreatorSettings.enFormat.Mp4),
                new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.WMV, VideoCreatorSettings.enFormat.Avi),
            };
        }

        /// Return a list of codecs and formats that are supported by Windows 8 Media Player.
        /// https://support.microsoft.com/en-us/help/14087/windows-media-player-file-and-format-support
        public static List<System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>>
            GetWin8CompatibleCombinations()
        {
            // Same pairs as GetWin7CompatibleCombinations except MPEG1 in MpegTs, leaving eight.
            return new List<System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>>
            {
                new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MJPEG, VideoCreatorSettings.enFormat.Avi),
                new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MJPEG, VideoCreatorSettings.enFormat.Mov),
                new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MPEG1, VideoCreatorSettings.enFormat.Mp4),
                new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MPEG1, VideoCreatorSettings.enFormat.Mpeg1),
                new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MPEG4, VideoCreatorSettings.enFormat.Avi),
                new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MPEG4, VideoCreatorSettings.enFormat.Mov),
                new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MPEG4, VideoCreatorSettings.enFormat.Mp4),
                new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.WMV, VideoCreatorSettings.enFormat.Avi),
            };
        }

        /// Return a list of codecs and formats that are supported by Windows 10.
        /// https://support.microsoft.com/en-us/help/14087/windows-media-player-file-and-format-support
        public static List<System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>>
            GetWin10CompatibleCombinations(bool videoAppCompatibleOnly = false)
        {
            // Built in two stages: seven pairs are always returned, and seven more are appended
            // unless videoAppCompatibleOnly is true, so the default gives fourteen.
            var supportedCombinations = new List<System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>>();
            // The always-present pairs are MJPEG and MPEG4 in Avi and Mov, MPEG4 in Mp4, and WMV
            // in Avi and Mkv.
            supportedCombinations.Add(new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MJPEG, VideoCreatorSettings.enFormat.Avi));
            supportedCombinations.Add(new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MJPEG, VideoCreatorSettings.enFormat.Mov));
            supportedCombinations.Add(new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MPEG4, VideoCreatorSettings.enFormat.Avi));
            supportedCombinations.Add(new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MPEG4, VideoCreatorSettings.enFormat.Mov));
            supportedCombinations.Add(new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MPEG4, VideoCreatorSettings.enFormat.Mp4));
            supportedCombinations.Add(new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.WMV, VideoCreatorSettings.enFormat.Avi));
            // WMV in Mkv is in the narrow set, whereas MJPEG and MPEG1 in Mkv appear only in the
            // extended set.
            supportedCombinations.Add(new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.WMV, VideoCreatorSettings.enFormat.Mkv));
            // With the flag true this block is skipped, so no MPEG1 or VP9 pair is returned at
            // all.
            if (!videoAppCompatibleOnly)
            {
                supportedCombinations.Add(new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MJPEG, VideoCreatorSettings.enFormat.Mkv));
                supportedCombinations.Add(new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MPEG1, VideoCreatorSettings.enFormat.Avi));
                supportedCombinations.Add(new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MPEG1, VideoCreatorSettings.enFormat.Mkv));
                // MPEG1 in Mp4 and in Mpeg1 appear here only in the extended set, while the
                // Windows 7 and 8 lists contain them unconditionally.
                supportedCombinations.Add(new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MPEG1, VideoCreatorSettings.enFormat.Mp4));
                supportedCombinations.Add(new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.MPEG1, VideoCreatorSettings.enFormat.Mpeg1));
                supportedCombinations.Add(new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.VP9, VideoCreatorSettings.enFormat.Mkv));
                supportedCombinations.Add(new System.Tuple<VideoCreatorSettings.enCodec, VideoCreatorSettings.enFormat>(VideoCreatorSettings.enCodec.VP9, VideoCreatorSettings.enFormat.WebM));
            }
            // Order is insertion order, with the seven base pairs first.
            return supportedCombinations;
        }

        /// Collection of valid formats and codecs
        static Dictionary<VideoCreatorSettings.enFormat, VideoCreatorSettings.enCodec[]> validCodecs = new Dictionary<VideoCreatorSettings.enFormat, VideoCreatorSettings.enCodec[]>
        {
            {
                VideoCreatorSettings.enFormat.Avi, new []
                {
                    VideoCreatorSettings.enCodec.MJPEG,
                    VideoCreatorSettings.enCodec.MPEG1,
                    VideoCreatorSettings.enCodec.MPEG4,
                    VideoCreatorSettings.enCodec.WMV
                }
            },
            {
                VideoCreatorSettings.enFormat.Mkv, new []
                {
                    VideoCreatorSettings.enCodec.MJPEG,
                    VideoCreatorSettings.enCodec.MPEG1,
                    VideoCreatorSettings.enCodec.MPEG4,
                    VideoCreatorSettings.enCodec.WMV,
                    VideoCreatorSettings.enCodec.VP9
                }
            },
            { VideoCreatorSettings.enFormat.Mov, new[] { VideoCreatorSettings.enCodec.MJPEG, VideoCreatorSettings.enCodec.MPEG4 } },
            {
                VideoCreatorSettings.enFormat.Mp4, new []
                {
                    VideoCreatorSettings.enCodec.MJPEG,
                    VideoCreatorSettings.enCodec.MPEG1,
                    VideoCreatorSettings.enCodec.MPEG4
                }
            },
            { VideoCreatorSettings.enFormat.Mpeg1, new [] { VideoCreatorSettings.enCodec.MPEG1 } },
            { VideoCreatorSettings.enFormat.WebM, new [] { VideoCreatorSettings.enCodec.VP9 } },
            { VideoCreatorSettings.enFormat.MpegTs, new [] { VideoCreatorSettings.enCodec.MPEG1, VideoCreatorSettings.enCodec.MPEG4 } },
        };
    }
}
