/*
 * Computes the weighted length of text, counting in hundredths so that one unit is 100. The text
 * is first normalized to NFC and then split around URLs; each URL adds 2300, and each stretch
 * between URLs is weighed by CountPlain. CountPlain walks the text by code point. It gives 200 to
 * a regional-indicator pair and to an emoji together with its modifiers or ZWJ joins, 100 to code
 * points in the IsLight ranges, and 200 to anything else. The total is divided by 100.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace QuarkQlip
{
    /// <summary>
    /// [TwitterTextUtil クラスの定義]　X（Twitter）の重み付き文字数
    /// ラテン文字などは 1、日本語（CJK）などは 2、絵文字は 1 つ（結合した並びも含む）で 2、URL は 23
    /// </summary>
    public static class TwitterTextUtil
    {
        /// <summary>
        /// Every weight is a multiple of 100, so the final division by 100 is exact.
        /// </summary>
        private const int UrlWeight = 23 * 100;
        /// <summary>
        /// \S+ runs to the next whitespace, so trailing punctuation such as ")" or "。" is counted
        /// as part of the URL.
        /// </summary>
        private static readonly Regex UrlRegex = new Regex(@"https?://\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static int CountTweetLength(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            // NFC merges "e" followed by U+0301 into "é", which then counts 100 instead of 200.
            text = text.Normalize(NormalizationForm.FormC);

            int weight = 0;
            int last = 0;
            foreach (Match m in UrlRegex.Matches(text))
            {
                weight += CountPlain(text.Substring(last, m.Index - last)) + UrlWeight;
                last = m.Index + m.Length;
            }
            weight += CountPlain(text.Substring(last));
            return weight / 100;
        }

        // 文字ごとの重み（100 = 1 文字）を合計する
        private static int CountPlain(string s)
        {
            int weight = 0;
            int i = 0;
            while (i < s.Length)
            {
                int cp = CodePointAt(s, i, out int len);
                i += len;
                if (IsRegionalIndicator(cp))
                {
                    // 国旗は地域指示記号 2 つで 1 つの絵文字
                    if (i < s.Length && IsRegionalIndicator(CodePointAt(s, i, out int l2))) i += l2;
                    weight += 200;
                }
                else if (IsEmoji(cp))
                {
                    // 異体字セレクタ・肌の色・タグ・ZWJ でつながる絵文字は 1 つとして数える
                    while (i < s.Length)
                    {
                        int next = CodePointAt(s, i, out int l2);
                        // Absorbs a variation selector (U+FE0F), a skin tone (U+1F3FB–U+1F3FF) or
                        // a tag character (U+E0020–U+E007F) into the current emoji.
                        if (next == 0xFE0F || (next >= 0x1F3FB && next <= 0x1F3FF) || (next >= 0xE0020 && next <= 0xE007F))
                        {
                            i += l2;
                        }
                        else if (next == 0x200D && i + 1 < s.Length && IsEmoji(CodePointAt(s, i + 1, out int l3)))
                        {
                            // U+200D is one UTF-16 unit, hence the 1. For example, 👨 ZWJ 👩 ZWJ 👧
                            // counts 200 in total.
                            i += 1 + l3;
                        }
                        else
                        {
                            break;
                        }
                    }
                    weight += 200;
                }
                else
                {
                    // For example, "A" adds 100 and "あ" (U+3042) adds 200.
                    weight += IsLight(cp) ? 100 : 200;
                }
            }
            return weight;
        }

        // 1 として数える範囲（ラテン文字・記号など）
        private static bool IsLight(int cp)
            => (cp >= 0x0000 && cp <= 0x10FF)
            || (cp >= 0x2000 && cp <= 0x200D)
            || (cp >= 0x2010 && cp <= 0x201F)
            || (cp >= 0x2032 && cp <= 0x2037);

        /// <summary>
        /// Also covers U+2600–U+27BF, so a symbol such as ☀ (U+2600) counts as an emoji and can
        /// start a ZWJ sequence.
        /// </summary>
        private static bool IsEmoji(int cp)
            => (cp >= 0x1F000 && cp <= 0x1FAFF) || (cp >= 0x2600 && cp <= 0x27BF);

        private static bool IsRegionalIndicator(int cp) => cp >= 0x1F1E6 && cp <= 0x1F1FF;

        private static int CodePointAt(string s, int index, out int length)
        {
            // An unpaired surrogate is returned as its own value with length 1; it falls outside
            // IsLight and so counts 200.
            if (char.IsHighSurrogate(s[index]) && index + 1 < s.Length && char.IsLowSurrogate(s[index + 1]))
            {
                length = 2;
                return char.ConvertToUtf32(s[index], s[index + 1]);
            }
            length = 1;
            return s[index];
        }
    }
}
