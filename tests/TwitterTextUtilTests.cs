/*
 * Table-driven checks of weighted tweet length: Latin letters and the curly quotes count 1,
 * Japanese counts 2, and each emoji, including modifier, ZWJ, flag and variation-selector
 * sequences, counts 2 as one unit. Any URL counts 23 whatever its real length.
 */
using Xunit;

namespace QuarkQlip.Tests
{
    public class TwitterTextUtilTests
    {
        [Theory]
        [InlineData("", 0)]
        [InlineData("Hello, world", 12)]                     // ラテン文字は 1
        [InlineData("こんにちは", 10)]                        // 日本語は 2
        [InlineData("ab“c”", 5)]                            // 引用符（U+201C/D）は 1
        [InlineData("😀", 2)]                                // 絵文字は 2
        [InlineData("👍🏽", 2)]                              // 肌の色付きも 1 つ
        [InlineData("👨‍👩‍👧", 2)]                                // ZWJ でつながる家族も 1 つ
        [InlineData("🇯🇵", 2)]                              // 国旗は 2 つの記号で 1 つ
        [InlineData("❤️", 2)]                                // 異体字セレクタ付き
        [InlineData("https://example.com/a/very/long/path/that/is/longer/than/23", 23)]
        [InlineData("見て https://x.com", 28)]               // 2+2+1（空白）+23
        public void CountTweetLength_WeighsCharactersEmojiAndUrls(string text, int expected)
        {
            // The URL case with a path far over 23 characters still expects exactly 23.
            Assert.Equal(expected, TwitterTextUtil.CountTweetLength(text));
        }
    }
}
