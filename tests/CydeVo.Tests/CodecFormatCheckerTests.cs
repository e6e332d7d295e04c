/*
 * Checks CodecFormatChecker's queries against one another and against fixed expectations. One test
 * pins a few pairs and the ordered answers for VP9 and MpegTs, then walks every codec and format
 * pair to require that IsValidCombination, GetValidFormats and GetValidCodecs give the same
 * answer. The other gathers the six compatibility lists, requires every entry to be a valid pair,
 * and pins their sizes and how the two Windows 10 lists relate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using enCodec = CydeVo.VideoCreatorSettings.enCodec;
using enFormat = CydeVo.VideoCreatorSettings.enFormat;

namespace CydeVo.Tests
{
    public class CodecFormatCheckerTests
    {
        [Fact]
        public void QueriesAnswerFromTheTable()
        {
            Assert.True(CodecFormatChecker.IsValidCombination(enCodec.VP9, enFormat.WebM));
            Assert.False(CodecFormatChecker.IsValidCombination(enCodec.VP9, enFormat.Avi));
            Assert.False(CodecFormatChecker.IsValidCombination(enCodec.MJPEG, enFormat.MpegTs));
            // The arrays are compared element by element, so order matters: Mkv must come before
            // WebM.
            Assert.Equal(new[] { enFormat.Mkv, enFormat.WebM }, CodecFormatChecker.GetValidFormats(enCodec.VP9).ToArray());
            Assert.Equal(new[] { enCodec.MPEG1, enCodec.MPEG4 }, CodecFormatChecker.GetValidCodecs(enFormat.MpegTs).ToArray());
            // Going through every codec and format value makes sure that a pair is valid exactly
            // when each of the two list queries contains it.
            foreach (enCodec codec in Enum.GetValues(typeof(enCodec)))
            {
                foreach (enFormat format in Enum.GetValues(typeof(enFormat)))
                {
                    bool valid = CodecFormatChecker.IsValidCombination(codec, format);
                    Assert.Equal(valid, CodecFormatChecker.GetValidFormats(codec).Contains(format));
                    Assert.Equal(valid, CodecFormatChecker.GetValidCodecs(format).Contains(codec));
                }
            }
        }

        [Fact]
        public void CompatibleCombinationsAreValid()
        {
            var lists = new Dictionary<string, List<Tuple<enCodec, enFormat>>>
            {
                { "browser", CodecFormatChecker.GetBrowserCompatibleCombinations() },
                { "firefox", CodecFormatChecker.GetBrowserCompatibleCombinations(true) },
                { "win7", CodecFormatChecker.GetWin7CompatibleCombinations() },
                { "win8", CodecFormatChecker.GetWin8CompatibleCombinations() },
                { "win10", CodecFormatChecker.GetWin10CompatibleCombinations() },
                { "win10 video app", CodecFormatChecker.GetWin10CompatibleCombinations(true) },
            };
            foreach (var list in lists)
            {
                // The list name and the pair go into the failure message, so a bad entry shows
                // which list it came from.
                Assert.All(list.Value, pair => Assert.True(CodecFormatChecker.IsValidCombination(pair.Item1, pair.Item2), list.Key + ": " + pair));
            }

            // Tuple equality is by value, so a pair made fresh with Tuple.Create matches an entry
            // of the list.
            Assert.Equal(new[] { Tuple.Create(enCodec.VP9, enFormat.WebM) }, lists["firefox"]);
            Assert.Equal(2, lists["browser"].Count);
            Assert.Equal(new[] { 9, 8, 14, 7 }, new[] { "win7", "win8", "win10", "win10 video app" }.Select(name => lists[name].Count));
            // Assert.Subset takes the superset first, so every video app pair must also be in the
            // general Windows 10 list, which has 14 entries against 7.
            Assert.Subset(new HashSet<Tuple<enCodec, enFormat>>(lists["win10"]), new HashSet<Tuple<enCodec, enFormat>>(lists["win10 video app"]));
            Assert.DoesNotContain(Tuple.Create(enCodec.VP9, enFormat.WebM), lists["win10 video app"]);
        }
    }
}
