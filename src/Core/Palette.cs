/*
 * Holds the shared colour constants as read-only Color values built once from packed 0xRRGGBB
 * integers, grouped into numbered ramps (Ice, Dusk, Fire, Rust, Olive, Rime, Danger). Each
 * constant is built through Hex, which always gives full opacity. Player maps a 1-based player
 * number onto a separate four-entry table and falls back to an Ice step for any other number.
 */
using UnityEngine;

namespace GarteTo.Core
{
    /// <summary>
    /// Общая палитра: ледяные, сумеречные, огненные, ржавые, оливковые ступени, Rime и цвета опасности.
    /// </summary>
    public static class Palette
    {
        public static readonly Color Ice0 = Hex(0x0D0F1C);
        public static readonly Color Ice1 = Hex(0x181D33);
        public static readonly Color Ice2 = Hex(0x253050);
        public static readonly Color Ice3 = Hex(0x354670);
        public static readonly Color Ice4 = Hex(0x4C6290);
        public static readonly Color Ice5 = Hex(0x6E87B0);
        public static readonly Color Ice6 = Hex(0x9AB2D1);
        public static readonly Color Ice7 = Hex(0xC9DCEC);
        public static readonly Color Ice8 = Hex(0xF2F8FD);

        public static readonly Color Dusk0 = Hex(0x2A2438);
        public static readonly Color Dusk1 = Hex(0x433A56);
        public static readonly Color Dusk2 = Hex(0x635877);
        public static readonly Color Dusk3 = Hex(0x8B809D);
        public static readonly Color Dusk4 = Hex(0xB7AFC5);

        public static readonly Color Fire0 = Hex(0x3A1210);
        public static readonly Color Fire1 = Hex(0x6E1E16);
        public static readonly Color Fire2 = Hex(0xA8321B);
        public static readonly Color Fire3 = Hex(0xD9541F);
        public static readonly Color Fire4 = Hex(0xF0832A);
        public static readonly Color Fire5 = Hex(0xF9B347);
        public static readonly Color Fire6 = Hex(0xFFE07A);
        public static readonly Color Fire7 = Hex(0xFFF7D6);

        public static readonly Color Rust0 = Hex(0x2B1D1A);
        public static readonly Color Rust1 = Hex(0x4A2F27);
        public static readonly Color Rust2 = Hex(0x6E4634);
        public static readonly Color Rust3 = Hex(0x956246);
        public static readonly Color Rust4 = Hex(0xBC875E);
        public static readonly Color Rust5 = Hex(0xDDB487);

        public static readonly Color Olive0 = Hex(0x22261C);
        public static readonly Color Olive1 = Hex(0x3A4130);
        public static readonly Color Olive2 = Hex(0x566046);
        public static readonly Color Olive3 = Hex(0x788462);
        public static readonly Color Olive4 = Hex(0xA2AC83);

        public static readonly Color Rime0 = Hex(0x0B2530);
        public static readonly Color Rime1 = Hex(0x10475A);
        public static readonly Color Rime2 = Hex(0x127A86);
        public static readonly Color Rime3 = Hex(0x22B5B0);
        public static readonly Color Rime4 = Hex(0x5EEBD6);
        public static readonly Color Rime5 = Hex(0xC4FFF2);

        public static readonly Color Danger0 = Hex(0x5C0F2E);
        public static readonly Color Danger1 = Hex(0xA3174A);
        public static readonly Color Danger2 = Hex(0xE83A6B);
        public static readonly Color Danger3 = Hex(0xFF8FA8);

        /// <summary>
        /// Numbers 1 to 4 index s_Players at number - 1, so 1 gives the first entry and 4 the last;
        /// 0, negative numbers and anything above the table length get Ice2 instead of throwing.
        /// </summary>
        public static Color Player(int number) =>
            number >= 1 && number <= s_Players.Length ? s_Players[number - 1] : Ice2;

        /// <summary>
        /// Only read through Player, so its length sets the upper bound of valid player numbers.
        /// </summary>
        private static readonly Color[] s_Players =
        {
            Hex(0xFF8F3A), Hex(0xFFD54A), Hex(0x86D95F), Hex(0xB98CFF)
        };

        /// <summary>
        /// Each channel is shifted down and cast to byte, which keeps only its low eight bits; for
        /// example 0x123456 gives r 0x12, g 0x34, b 0x56. Bits above the lowest 24 are dropped, and
        /// alpha is fixed at 255.
        /// </summary>
        public static Color Hex(int rgb) => new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
    }
}
