/*
 * Checks the AppTool static helpers against fixed inputs. It covers line-ending conversion to a
 * named platform, file-name sanitising, and date formatting and parsing with file-name-safe
 * patterns.
 */
using System;
using Xunit;

namespace QuarkQlip.Tests
{
    public class AppToolTests
    {
        [Fact]
        public void LineEndings_AreConvertedToTheTargetAndUnknownTargetsLeaveTextAlone()
        {
            // Both CRLF and a lone CR are expected to become LF for the lowercase target "linux".
            Assert.Equal("a\nb\nc", AppTool.LineEndingConverter.convertToTargetLineEnding("a\r\nb\rc", "linux"));
            Assert.Equal("a\r\nb", AppTool.LineEndingConverter.convertToTargetLineEnding("a\nb", "windows"));
            Assert.Equal("a\rb", AppTool.LineEndingConverter.convertToTargetLineEnding("a\nb", "macos"));
            // CRLF を含むテキストは windows と判定され、他の改行は残る
            Assert.Equal("a\r\nb\nc", AppTool.LineEndingConverter.convertToTargetLineEnding("a\r\nb\nc", "windows"));
            // With the capitalised target name, the LF input must come back unchanged. A null
            // input yields an empty string, not an exception.
            Assert.Equal("a\nb", AppTool.LineEndingConverter.convertToTargetLineEnding("a\nb", "Linux"));
            Assert.Equal(string.Empty, AppTool.LineEndingConverter.convertToTargetLineEnding(null, "linux"));
        }

        [Fact]
        public void SanitizeFileName_ReplacesSeparatorsAndRejectsNull()
        {
            // A path separator inside the name is expected to become an underscore.
            Assert.Equal("a_b", AppTool.FileNameHelper.SanitizeFileName("a/b"));
            Assert.Throws<ArgumentNullException>(() => AppTool.FileNameHelper.SanitizeFileName(null));
        }

        [Fact]
        public void DateTimeHelper_FormatsForFileNamesAndParsesBack()
        {
            var date = new DateTime(2025, 1, 2, 3, 4, 5, 678);
            string stem = AppTool.DateTimeHelper.Format(date, "yyyy.MM.dd HH-mm-ss-fff");
            Assert.Equal("2025.01.02 03-04-05-678", stem);
            // Slashes in the pattern also come out as underscores, so yyyy/MM/dd gives 2025_01_02
            // for 2 January 2025.
            Assert.Equal("2025_01_02", AppTool.DateTimeHelper.Format(date, "yyyy/MM/dd"));
            // Parsing the stem with the same pattern must restore the value to the millisecond, so
            // the fff part lets a name round-trip.
            Assert.Equal(date, AppTool.DateTimeHelper.ParseExact(stem, "yyyy.MM.dd HH-mm-ss-fff"));
            // A string that does not match the pattern returns false instead of throwing.
            Assert.False(AppTool.DateTimeHelper.TryParseExact("2025-01-02", "yyyy.MM.dd HH-mm-ss-fff", out _));
            // An empty input or an empty pattern is rejected with ArgumentNullException rather
            // than treated as a parse failure.
            Assert.Throws<ArgumentNullException>(() => AppTool.DateTimeHelper.TryParseExact("", "yyyy", out _));
            Assert.Throws<ArgumentNullException>(() => AppTool.DateTimeHelper.Format(date, ""));
        }
    }
}
