/*
 * Stores a table of UTF-8 text in one byte array, packed end to end, and returns each piece as a
 * string through 222 numbered accessors. The static constructor fills the array with masked bytes
 * and unmasks them in place once, before any accessor can run. Each accessor TextN checks slot N
 * of a shared cache array. On a miss it calls Load with its fixed byte offset and byte length, and
 * Load decodes that slice, stores the result in slot N and returns it. Later calls for the same N
 * return the stored string without decoding again. The two static arrays are the only state, and
 * every accessor shares them.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace RalveTo.Dxf
{
    /// <summary>
    /// Every member is static and there are no instance fields, so all use goes through the class
    /// itself. The sealed, internal declaration keeps the numbered accessors inside this assembly.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal sealed class StringPool
    {
        /// <summary>
        /// After the static constructor ends, this holds the unmasked UTF-8 bytes of every entry,
        /// laid end to end with no separators and no length prefixes. The offsets and lengths
        /// written into the accessors are the only record of where one entry stops and the next
        /// starts. Inserting or removing bytes therefore means shifting the offset of every later
        /// accessor.
        /// </summary>
        internal static byte[] data;
        /// <summary>
        /// Has one slot per accessor, indexed by the number in the accessor's name, and a null slot
        /// means that entry has not been decoded yet. The static constructor sizes it at 222 to
        /// match Text0 through Text221. A new accessor needs the size raised, or its slot write
        /// throws IndexOutOfRangeException. Nothing in this class clears a slot, so each decoded
        /// string stays referenced for as long as the type is loaded.
        /// </summary>
        internal static string[] cache;

        /// <summary>
        /// Both offset and length count bytes, not characters. A slice that holds multi-byte UTF-8
        /// sequences therefore gives a string with fewer chars than its byte length, and never
        /// more. A slice must start and end on whole sequences, because Encoding.UTF8 turns a cut
        /// sequence into replacement characters instead of throwing. A slice that runs past the end
        /// of data makes GetString throw ArgumentOutOfRangeException, and nothing is cached in that
        /// case.
        /// </summary>
        private static string Load(int index, int offset, int length)
        {
            string text = Encoding.UTF8.GetString(data, offset, length);
            // Storing the string before returning it is what lets the accessors' null check skip
            // later decodes; without this write, every call would decode again. The write takes no
            // lock. If two threads miss the same slot at once, each decodes and stores an equal
            // string, and the later store replaces the earlier one. Each caller gets back the
            // string it decoded itself.
            cache[index] = text;
            return text;
        }

        /// <summary>
        /// The ?? calls Load only while slot 0 is still null. Entry 0 is the first slice, 59 bytes
        /// at offsets 0 through 58, so the next entry begins at 59.
        /// </summary>
        public static string Text0() { return cache[0] ?? Load(0, 0, 59); }
        /// <summary>
        /// Each offset is the previous offset plus the previous length. Here that is 0 + 59 = 59,
        /// then 59 + 1 = 60 for Text2 and 60 + 3 = 63 for Text3. A 1-byte slice like this one
        /// always decodes to exactly one char: either the character that byte encodes, or a
        /// replacement character if the byte alone is not a whole sequence.
        /// </summary>
        public static string Text1() { return cache[1] ?? Load(1, 59, 1); }
        /// <summary>
        /// The index argument must equal the slot this accessor checks. If it named another
        /// accessor's slot, the two would overwrite each other's cached text and one of them would
        /// return the wrong entry. Every accessor here passes the number in its own name.
        /// </summary>
        public static string Text2() { return cache[2] ?? Load(2, 60, 3); }
        /// <summary>
        /// A 49-byte slice covering bytes 63 through 111, so the next entry starts at 63 + 49 =
        /// 112.
        /// </summary>
        public static string Text3() { return cache[3] ?? Load(3, 63, 49); }
        public static string Text4() { return cache[4] ?? Load(4, 112, 4); }
        public static string Text5() { return cache[5] ?? Load(5, 116, 6); }
        public static string Text6() { return cache[6] ?? Load(6, 122, 6); }
        public static string Text7() { return cache[7] ?? Load(7, 128, 12); }
        public static string Text8() { return cache[8] ?? Load(8, 140, 27); }
        /// <summary>
        /// One of the longer slices at 118 bytes, ending at byte 284 so that Text10 starts at 167 +
        /// 118 = 285.
        /// </summary>
        public static string Text9() { return cache[9] ?? Load(9, 167, 118); }
        /// <summary>
        /// At 121 bytes this is the longest slice in the pool, covering bytes 285 through 405. Its
        /// first call decodes the most bytes of any accessor; later calls cost only the slot read.
        /// </summary>
        public static string Text10() { return cache[10] ?? Load(10, 285, 121); }
        public static string Text11() { return cache[11] ?? Load(11, 406, 4); }
        public static string Text12() { return cache[12] ?? Load(12, 410, 3); }
        public static string Text13() { return cache[13] ?? Load(13, 413, 4); }
        public static string Text14() { return cache[14] ?? Load(14, 417, 13); }
        public static string Text15() { return cache[15] ?? Load(15, 430, 3); }
        public static string Text16() { return cache[16] ?? Load(16, 433, 7); }
        public static string Text17() { return cache[17] ?? Load(17, 440, 13); }
        public static string Text18() { return cache[18] ?? Load(18, 453, 11); }
        public static string Text19() { return cache[19] ?? Load(19, 464, 11); }
        public static string Text20() { return cache[20] ?? Load(20, 475, 7); }
        public static string Text21() { return cache[21] ?? Load(21, 482, 1); }
        /// <summary>
        /// Once slot 22 holds a string, every caller gets that same reference back. Two results of
        /// this accessor then compare equal by reference as well as by value.
        /// </summary>
        public static string Text22() { return cache[22] ?? Load(22, 483, 28); }
        public static string Text23() { return cache[23] ?? Load(23, 511, 9); }
        public static string Text24() { return cache[24] ?? Load(24, 520, 13); }
        public static string Text25() { return cache[25] ?? Load(25, 533, 16); }
        public static string Text26() { return cache[26] ?? Load(26, 549, 18); }
        /// <summary>
        /// Length 0, so Load decodes no bytes and stores an empty, non-null string. That non-null
        /// value makes the ?? skip Load on later calls. Because this entry takes no bytes, Text28
        /// starts at the same offset, 567.
        /// </summary>
        public static string Text27() { return cache[27] ?? Load(27, 567, 0); }
        /// <summary>
        /// Starts at 567, the same offset as the zero-length entry before it, and covers 14 bytes
        /// through 580.
        /// </summary>
        public static string Text28() { return cache[28] ?? Load(28, 567, 14); }
        public static string Text29() { return cache[29] ?? Load(29, 581, 1); }
        public static string Text30() { return cache[30] ?? Load(30, 582, 10); }
        public static string Text31() { return cache[31] ?? Load(31, 592, 17); }
        public static string Text32() { return cache[32] ?? Load(32, 609, 2); }
        public static string Text33() { return cache[33] ?? Load(33, 611, 3); }
        public static string Text34() { return cache[34] ?? Load(34, 614, 17); }
        public static string Text35() { return cache[35] ?? Load(35, 631, 13); }
        public static string Text36() { return cache[36] ?? Load(36, 644, 15); }
        public static string Text37() { return cache[37] ?? Load(37, 659, 16); }
        public static string Text38() { return cache[38] ?? Load(38, 675, 16); }
        public static string Text39() { return cache[39] ?? Load(39, 691, 13); }
        public static string Text40() { return cache[40] ?? Load(40, 704, 12); }
        /// <summary>
        /// 40 bytes from 716 through 755. The string it returns has at most 40 chars, and fewer if
        /// any character needs two or more bytes.
        /// </summary>
        public static string Text41() { return cache[41] ?? Load(41, 716, 40); }
        public static string Text42() { return cache[42] ?? Load(42, 756, 16); }
        public static string Text43() { return cache[43] ?? Load(43, 772, 14); }
        public static string Text44() { return cache[44] ?? Load(44, 786, 15); }
        public static string Text45() { return cache[45] ?? Load(45, 801, 16); }
        public static string Text46() { return cache[46] ?? Load(46, 817, 1); }
        public static string Text47() { return cache[47] ?? Load(47, 818, 7); }
        /// <summary>
        /// Another 59-byte slice, the same size as entry 0, from 825 through 883. Equal lengths say
        /// nothing about equal text, since each entry has its own bytes and its own slot.
        /// </summary>
        public static string Text48() { return cache[48] ?? Load(48, 825, 59); }
        public static string Text49() { return cache[49] ?? Load(49, 884, 4); }
        public static string Text50() { return cache[50] ?? Load(50, 888, 19); }
        public static string Text51() { return cache[51] ?? Load(51, 907, 18); }
        public static string Text52() { return cache[52] ?? Load(52, 925, 9); }
        /// <summary>
        /// A 2-byte slice from 934 gives one or two chars. It gives one when the two bytes form a
        /// single two-byte sequence, and two when each byte decodes on its own.
        /// </summary>
        public static string Text53() { return cache[53] ?? Load(53, 934, 2); }
        /// <summary>
        /// 1 byte at 936, so Text55 starts at 937.
        /// </summary>
        public static string Text54() { return cache[54] ?? Load(54, 936, 1); }
        public static string Text55() { return cache[55] ?? Load(55, 937, 16); }
        public static string Text56() { return cache[56] ?? Load(56, 953, 7); }
        public static string Text57() { return cache[57] ?? Load(57, 960, 6); }
        public static string Text58() { return cache[58] ?? Load(58, 966, 3); }
        public static string Text59() { return cache[59] ?? Load(59, 969, 8); }
        public static string Text60() { return cache[60] ?? Load(60, 977, 10); }
        public static string Text61() { return cache[61] ?? Load(61, 987, 10); }
        public static string Text62() { return cache[62] ?? Load(62, 997, 8); }
        public static string Text63() { return cache[63] ?? Load(63, 1005, 4); }
        public static string Text64() { return cache[64] ?? Load(64, 1009, 3); }
        public static string Text65() { return cache[65] ?? Load(65, 1012, 6); }
        public static string Text66() { return cache[66] ?? Load(66, 1018, 4); }
        public static string Text67() { return cache[67] ?? Load(67, 1022, 5); }
        public static string Text68() { return cache[68] ?? Load(68, 1027, 5); }
        public static string Text69() { return cache[69] ?? Load(69, 1032, 17); }
        public static string Text70() { return cache[70] ?? Load(70, 1049, 17); }
        public static string Text71() { return cache[71] ?? Load(71, 1066, 2); }
        public static string Text72() { return cache[72] ?? Load(72, 1068, 9); }
        public static string Text73() { return cache[73] ?? Load(73, 1077, 6); }
        public static string Text74() { return cache[74] ?? Load(74, 1083, 6); }
        public static string Text75() { return cache[75] ?? Load(75, 1089, 5); }
        public static string Text76() { return cache[76] ?? Load(76, 1094, 10); }
        public static string Text77() { return cache[77] ?? Load(77, 1104, 2); }
        public static string Text78() { return cache[78] ?? Load(78, 1106, 1); }
        public static string Text79() { return cache[79] ?? Load(79, 1107, 1); }
        /// <summary>
        /// 3 bytes from 1108 through 1110. Like every short entry, it goes through the same cache
        /// path as the long ones.
        /// </summary>
        public static string Text80() { return cache[80] ?? Load(80, 1108, 3); }
        public static string Text81() { return cache[81] ?? Load(81, 1111, 12); }
        public static string Text82() { return cache[82] ?? Load(82, 1123, 2); }
        public static string Text83() { return cache[83] ?? Load(83, 1125, 13); }
        public static string Text84() { return cache[84] ?? Load(84, 1138, 17); }
        public static string Text85() { return cache[85] ?? Load(85, 1155, 14); }
        public static string Text86() { return cache[86] ?? Load(86, 1169, 15); }
        public static string Text87() { return cache[87] ?? Load(87, 1184, 31); }
        /// <summary>
        /// 71 bytes from 1215 through 1285. The next accessor's offset, 1286, is 1215 + 71.
        /// </summary>
        public static string Text88() { return cache[88] ?? Load(88, 1215, 71); }
        public static string Text89() { return cache[89] ?? Load(89, 1286, 15); }
        public static string Text90() { return cache[90] ?? Load(90, 1301, 7); }
        public static string Text91() { return cache[91] ?? Load(91, 1308, 13); }
        public static string Text92() { return cache[92] ?? Load(92, 1321, 16); }
        public static string Text93() { return cache[93] ?? Load(93, 1337, 27); }
        public static string Text94() { return cache[94] ?? Load(94, 1364, 13); }
        public static string Text95() { return cache[95] ?? Load(95, 1377, 7); }
        public static string Text96() { return cache[96] ?? Load(96, 1384, 7); }
        public static string Text97() { return cache[97] ?? Load(97, 1391, 9); }
        public static string Text98() { return cache[98] ?? Load(98, 1400, 26); }
        public static string Text99() { return cache[99] ?? Load(99, 1426, 15); }
        public static string Text100() { return cache[100] ?? Load(100, 1441, 13); }
        public static string Text101() { return cache[101] ?? Load(101, 1454, 9); }
        public static string Text102() { return cache[102] ?? Load(102, 1463, 10); }
        public static string Text103() { return cache[103] ?? Load(103, 1473, 12); }
        public static string Text104() { return cache[104] ?? Load(104, 1485, 12); }
        public static string Text105() { return cache[105] ?? Load(105, 1497, 16); }
        public static string Text106() { return cache[106] ?? Load(106, 1513, 16); }
        public static string Text107() { return cache[107] ?? Load(107, 1529, 20); }
        public static string Text108() { return cache[108] ?? Load(108, 1549, 22); }
        public static string Text109() { return cache[109] ?? Load(109, 1571, 19); }
        /// <summary>
        /// 34 bytes from 1590 through 1623, so Text111 begins at 1624.
        /// </summary>
        public static string Text110() { return cache[110] ?? Load(110, 1590, 34); }
        public static string Text111() { return cache[111] ?? Load(111, 1624, 13); }
        public static string Text112() { return cache[112] ?? Load(112, 1637, 12); }
        public static string Text113() { return cache[113] ?? Load(113, 1649, 10); }
        public static string Text114() { return cache[114] ?? Load(114, 1659, 13); }
        public static string Text115() { return cache[115] ?? Load(115, 1672, 20); }
        public static string Text116() { return cache[116] ?? Load(116, 1692, 7); }
        public static string Text117() { return cache[117] ?? Load(117, 1699, 17); }
        public static string Text118() { return cache[118] ?? Load(118, 1716, 12); }
        public static string Text119() { return cache[119] ?? Load(119, 1728, 12); }
        public static string Text120() { return cache[120] ?? Load(120, 1740, 16); }
        public static string Text121() { return cache[121] ?? Load(121, 1756, 9); }
        public static string Text122() { return cache[122] ?? Load(122, 1765, 11); }
        public static string Text123() { return cache[123] ?? Load(123, 1776, 9); }
        public static string Text124() { return cache[124] ?? Load(124, 1785, 9); }
        public static string Text125() { return cache[125] ?? Load(125, 1794, 17); }
        public static string Text126() { return cache[126] ?? Load(126, 1811, 18); }
        public static string Text127() { return cache[127] ?? Load(127, 1829, 8); }
        public static string Text128() { return cache[128] ?? Load(128, 1837, 8); }
        public static string Text129() { return cache[129] ?? Load(129, 1845, 11); }
        public static string Text130() { return cache[130] ?? Load(130, 1856, 11); }
        public static string Text131() { return cache[131] ?? Load(131, 1867, 12); }
        public static string Text132() { return cache[132] ?? Load(132, 1879, 15); }
        public static string Text133() { return cache[133] ?? Load(133, 1894, 13); }
        public static string Text134() { return cache[134] ?? Load(134, 1907, 18); }
        public static string Text135() { return cache[135] ?? Load(135, 1925, 14); }
        public static string Text136() { return cache[136] ?? Load(136, 1939, 8); }
        public static string Text137() { return cache[137] ?? Load(137, 1947, 11); }
        public static string Text138() { return cache[138] ?? Load(138, 1958, 10); }
        public static string Text139() { return cache[139] ?? Load(139, 1968, 13); }
        public static string Text140() { return cache[140] ?? Load(140, 1981, 13); }
        public static string Text141() { return cache[141] ?? Load(141, 1994, 14); }
        public static string Text142() { return cache[142] ?? Load(142, 2008, 14); }
        public static string Text143() { return cache[143] ?? Load(143, 2022, 13); }
        public static string Text144() { return cache[144] ?? Load(144, 2035, 8); }
        public static string Text145() { return cache[145] ?? Load(145, 2043, 17); }
        public static string Text146() { return cache[146] ?? Load(146, 2060, 8); }
        public static string Text147() { return cache[147] ?? Load(147, 2068, 12); }
        public static string Text148() { return cache[148] ?? Load(148, 2080, 12); }
        public static string Text149() { return cache[149] ?? Load(149, 2092, 19); }
        public static string Text150() { return cache[150] ?? Load(150, 2111, 17); }
        public static string Text151() { return cache[151] ?? Load(151, 2128, 13); }
        public static string Text152() { return cache[152] ?? Load(152, 2141, 10); }
        /// <summary>
        /// Entries 153 and 154 are both 3 bytes long, at 2151 and 2154. They have separate slots
        /// and separate slices, so caching one does not fill the other.
        /// </summary>
        public static string Text153() { return cache[153] ?? Load(153, 2151, 3); }
        public static string Text154() { return cache[154] ?? Load(154, 2154, 3); }
        /// <summary>
        /// 56 bytes from 2157 through 2212. Its first call decodes more bytes than any other
        /// accessor in this stretch of the table.
        /// </summary>
        public static string Text155() { return cache[155] ?? Load(155, 2157, 56); }
        public static string Text156() { return cache[156] ?? Load(156, 2213, 7); }
        public static string Text157() { return cache[157] ?? Load(157, 2220, 5); }
        public static string Text158() { return cache[158] ?? Load(158, 2225, 12); }
        public static string Text159() { return cache[159] ?? Load(159, 2237, 9); }
        public static string Text160() { return cache[160] ?? Load(160, 2246, 9); }
        public static string Text161() { return cache[161] ?? Load(161, 2255, 8); }
        public static string Text162() { return cache[162] ?? Load(162, 2263, 10); }
        public static string Text163() { return cache[163] ?? Load(163, 2273, 10); }
        public static string Text164() { return cache[164] ?? Load(164, 2283, 13); }
        public static string Text165() { return cache[165] ?? Load(165, 2296, 19); }
        public static string Text166() { return cache[166] ?? Load(166, 2315, 6); }
        public static string Text167() { return cache[167] ?? Load(167, 2321, 8); }
        public static string Text168() { return cache[168] ?? Load(168, 2329, 6); }
        public static string Text169() { return cache[169] ?? Load(169, 2335, 12); }
        public static string Text170() { return cache[170] ?? Load(170, 2347, 9); }
        public static string Text171() { return cache[171] ?? Load(171, 2356, 7); }
        public static string Text172() { return cache[172] ?? Load(172, 2363, 6); }
        public static string Text173() { return cache[173] ?? Load(173, 2369, 5); }
        public static string Text174() { return cache[174] ?? Load(174, 2374, 5); }
        public static string Text175() { return cache[175] ?? Load(175, 2379, 10); }
        public static string Text176() { return cache[176] ?? Load(176, 2389, 10); }
        public static string Text177() { return cache[177] ?? Load(177, 2399, 6); }
        public static string Text178() { return cache[178] ?? Load(178, 2405, 5); }
        /// <summary>
        /// 105 bytes from 2410 through 2514, the longest slice after entry 111. Text180 starts at
        /// 2410 + 105 = 2515.
        /// </summary>
        public static string Text179() { return cache[179] ?? Load(179, 2410, 105); }
        public static string Text180() { return cache[180] ?? Load(180, 2515, 11); }
        public static string Text181() { return cache[181] ?? Load(181, 2526, 17); }
        public static string Text182() { return cache[182] ?? Load(182, 2543, 2); }
        public static string Text183() { return cache[183] ?? Load(183, 2545, 4); }
        /// <summary>
        /// 50 bytes from 2549 through 2598, so Text185 starts at 2599.
        /// </summary>
        public static string Text184() { return cache[184] ?? Load(184, 2549, 50); }
        public static string Text185() { return cache[185] ?? Load(185, 2599, 10); }
        public static string Text186() { return cache[186] ?? Load(186, 2609, 2); }
        public static string Text187() { return cache[187] ?? Load(187, 2611, 24); }
        /// <summary>
        /// 31 bytes from 2635 through 2665. This and the next few accessors are a run of 24- to
        /// 35-byte slices that still abut exactly: 2611 + 24 = 2635, 2635 + 31 = 2666 and 2666 + 34
        /// = 2700.
        /// </summary>
        public static string Text188() { return cache[188] ?? Load(188, 2635, 31); }
        public static string Text189() { return cache[189] ?? Load(189, 2666, 34); }
        public static string Text190() { return cache[190] ?? Load(190, 2700, 35); }
        public static string Text191() { return cache[191] ?? Load(191, 2735, 32); }
        public static string Text192() { return cache[192] ?? Load(192, 2767, 14); }
        public static string Text193() { return cache[193] ?? Load(193, 2781, 4); }
        public static string Text194() { return cache[194] ?? Load(194, 2785, 6); }
        public static string Text195() { return cache[195] ?? Load(195, 2791, 10); }
        public static string Text196() { return cache[196] ?? Load(196, 2801, 4); }
        public static string Text197() { return cache[197] ?? Load(197, 2805, 10); }
        public static string Text198() { return cache[198] ?? Load(198, 2815, 6); }
        public static string Text199() { return cache[199] ?? Load(199, 2821, 4); }
        public static string Text200() { return cache[200] ?? Load(200, 2825, 6); }
        public static string Text201() { return cache[201] ?? Load(201, 2831, 10); }
        public static string Text202() { return cache[202] ?? Load(202, 2841, 8); }
        public static string Text203() { return cache[203] ?? Load(203, 2849, 11); }
        public static string Text204() { return cache[204] ?? Load(204, 2860, 11); }
        public static string Text205() { return cache[205] ?? Load(205, 2871, 19); }
        public static string Text206() { return cache[206] ?? Load(206, 2890, 6); }
        public static string Text207() { return cache[207] ?? Load(207, 2896, 11); }
        public static string Text208() { return cache[208] ?? Load(208, 2907, 8); }
        public static string Text209() { return cache[209] ?? Load(209, 2915, 10); }
        public static string Text210() { return cache[210] ?? Load(210, 2925, 10); }
        public static string Text211() { return cache[211] ?? Load(211, 2935, 8); }
        public static string Text212() { return cache[212] ?? Load(212, 2943, 9); }
        public static string Text213() { return cache[213] ?? Load(213, 2952, 7); }
        public static string Text214() { return cache[214] ?? Load(214, 2959, 11); }
        public static string Text215() { return cache[215] ?? Load(215, 2970, 8); }
        public static string Text216() { return cache[216] ?? Load(216, 2978, 14); }
        public static string Text217() { return cache[217] ?? Load(217, 2992, 2); }
        public static string Text218() { return cache[218] ?? Load(218, 2994, 2); }
        /// <summary>
        /// 29 bytes from 2996 through 3024. The two 2-byte entries after it sit at 3025 and 3027.
        /// </summary>
        public static string Text219() { return cache[219] ?? Load(219, 2996, 29); }
        public static string Text220() { return cache[220] ?? Load(220, 3025, 2); }
        /// <summary>
        /// This is the last entry, and it reads bytes 3027 and 3028, so data must hold at least
        /// 3029 bytes. A new entry appended after it would start at 3027 + 2 = 3029, need its own
        /// accessor with index 222, and need the cache size raised to 223.
        /// </summary>
        public static string Text221() { return cache[221] ?? Load(221, 3027, 2); }

        /// <summary>
        /// The runtime runs this once, before the first access to any static member of the class.
        /// So cache exists and data is already unmasked before any TextN can call Load. If this
        /// constructor throws, the type cannot be initialized, and every later access to it throws
        /// TypeInitializationException.
        /// </summary>
        static StringPool()
        {
            // Every slot starts out null, so the first call to each accessor decodes its slice and
            // later calls reuse the stored result.
            cache = new string[222];
            // These are masked bytes. The value stored at position i is the UTF-8 byte XORed with
            // the low eight bits of i XOR 170, and the loop below undoes that. Editing an entry
            // means masking the new bytes with their new positions. Any change in length shifts
            // the position, and so the mask, of every byte after the edit.
            data = new byte[]
            {
                130, 148, 148, 136, 242, 203, 133, 133, 157, 159,
                209, 213, 223, 153, 248, 193, 145, 146, 228, 202,
                148, 151, 131, 135, 217, 195, 220, 205, 198, 212,
                199, 138, 246, 251, 235, 245, 246, 166, 164, 178,
                163, 223, 243, 171, 218, 227, 248, 222, 251, 182,
                226, 90, 59, 92, 56, 94, 36, 206, 185, 161,
                231, 227, 237, 201, 136, 195, 215, 211, 128, 134,
                129, 132, 158, 141, 129, 140, 131, 155, 139, 150,
                155, 135, 136, 152, 140, 139, 213, 161, 129, 217,
                171, 203, 203, 170, 168, 134, 224, 227, 247, 245,
                160, 174, 161, 168, 252, 152, 158, 250, 186, 154,
                239, 236, 180, 186, 181, 188, 133, 128, 128, 174,
                143, 248, 208, 211, 215, 136, 180, 177, 201, 147,
                168, 41, 47, 47, 44, 197, 162, 163, 32, 33,
                116, 98, 99, 96, 98, 100, 124, 124, 120, 126,
                105, 113, 102, 108, 125, 112, 98, 116, 124, 106,
                94, 66, 69, 76, 65, 90, 88, 13, 3, 1,
                3, 5, 3, 1, 3, 13, 19, 17, 19, 21,
                19, 17, 19, 13, 3, 1, 3, 5, 3, 1,
                3, 13, 115, 113, 115, 117, 115, 113, 115, 77,
                67, 65, 67, 69, 67, 65, 67, 77, 83, 81,
                83, 85, 83, 81, 83, 71, 73, 79, 77, 79,
                73, 55, 53, 55, 9, 15, 13, 15, 9, 7,
                5, 7, 9, 15, 13, 15, 9, 23, 21, 23,
                9, 15, 13, 15, 9, 7, 5, 7, 9, 15,
                13, 15, 9, 55, 53, 55, 201, 207, 205, 207,
                201, 199, 197, 199, 201, 207, 205, 207, 201, 215,
                213, 215, 201, 207, 205, 207, 201, 199, 197, 199,
                201, 207, 205, 207, 201, 183, 181, 183, 137, 143,
                141, 143, 137, 135, 130, 130, 146, 146, 146, 146,
                146, 146, 146, 146, 130, 130, 130, 130, 130, 130,
                130, 130, 179, 177, 179, 181, 179, 177, 179, 189,
                195, 193, 195, 197, 195, 193, 195, 221, 211, 209,
                211, 213, 211, 209, 211, 221, 195, 193, 195, 197,
                195, 193, 195, 189, 179, 177, 179, 181, 179, 177,
                179, 189, 131, 129, 131, 133, 131, 129, 131, 157,
                147, 145, 147, 149, 147, 145, 147, 157, 131, 129,
                131, 133, 131, 129, 188, 188, 176, 176, 180, 180,
                176, 176, 188, 188, 64, 64, 68, 68, 64, 64,
                92, 92, 80, 80, 84, 84, 80, 80, 92, 92,
                64, 64, 68, 68, 64, 64, 82, 84, 95, 90,
                95, 66, 87, 71, 85, 71, 126, 79, 112, 111,
                74, 102, 109, 106, 108, 108, 115, 117, 111, 100,
                36, 126, 58, 88, 119, 125, 123, 63, 33, 61,
                62, 51, 67, 116, 96, 114, 102, 124, 30, 18,
                72, 84, 78, 67, 76, 41, 7, 23, 1, 8,
                10, 71, 89, 69, 53, 11, 29, 23, 61, 16,
                18, 9, 29, 6, 2, 52, 4, 5, 27, 7,
                112, 107, 104, 12, 60, 61, 35, 63, 120, 99,
                14, 46, 50, 103, 37, 101, 57, 55, 55, 42,
                59, 59, 124, 45, 61, 63, 41, 61, 63, 57,
                49, 113, 227, 229, 251, 252, 224, 230, 248, 254,
                235, 205, 214, 192, 202, 206, 192, 235, 207, 214,
                218, 220, 204, 234, 210, 206, 199, 195, 192, 222,
                196, 195, 209, 209, 223, 229, 225, 253, 253, 206,
                255, 254, 247, 238, 229, 229, 203, 238, 232, 233,
                243, 246, 253, 237, 236, 250, 239, 200, 252, 250,
                228, 226, 213, 248, 250, 227, 143, 153, 156, 140,
                138, 189, 204, 46, 117, 195, 2, 103, 116, 199,
                137, 136, 190, 158, 159, 156, 144, 154, 142, 156,
                134, 150, 179, 158, 152, 131, 155, 128, 184, 140,
                254, 233, 163, 162, 143, 161, 173, 176, 165, 142,
                182, 162, 170, 149, 181, 183, 161, 181, 183, 177,
                185, 158, 190, 188, 163, 180, 133, 186, 181, 185,
                70, 108, 73, 89, 109, 64, 65, 93, 78, 70,
                88, 72, 82, 94, 104, 76, 87, 82, 76, 125,
                75, 79, 80, 84, 81, 82, 68, 84, 117, 88,
                90, 65, 101, 126, 122, 74, 124, 96, 127, 126,
                107, 109, 103, 66, 105, 105, 112, 106, 111, 105,
                107, 84, 107, 115, 104, 116, 98, 127, 117, 65,
                119, 101, 96, 102, 36, 14, 27, 29, 11, 11,
                37, 30, 14, 2, 14, 5, 43, 14, 10, 10,
                8, 91, 31, 28, 17, 18, 25, 9, 0, 10,
                80, 3, 19, 7, 21, 28, 56, 56, 104, 59,
                43, 62, 57, 36, 48, 38, 96, 32, 54, 55,
                54, 42, 44, 58, 52, 119, 12, 58, 49, 50,
                36, 54, 3, 57, 57, 37, 32, 6, 218, 194,
                195, 204, 234, 218, 220, 193, 203, 192, 193, 213,
                195, 247, 203, 204, 212, 207, 234, 220, 211, 208,
                202, 216, 254, 220, 211, 208, 218, 251, 219, 218,
                250, 216, 237, 229, 232, 198, 226, 249, 231, 241,
                243, 228, 229, 243, 237, 234, 244, 180, 247, 233,
                234, 246, 243, 243, 225, 215, 200, 215, 182, 229,
                241, 229, 139, 130, 154, 201, 154, 128, 128, 136,
                144, 130, 142, 130, 131, 199, 137, 144, 137, 143,
                216, 155, 155, 223, 158, 152, 134, 132, 149, 148,
                152, 215, 196, 213, 171, 165, 172, 233, 255, 255,
                252, 237, 175, 170, 172, 173, 175, 170, 161, 177,
                168, 190, 171, 247, 240, 187, 164, 187, 135, 189,
                163, 164, 166, 167, 187, 167, 94, 78, 76, 111,
                71, 67, 73, 121, 91, 83, 69, 96, 83, 83,
                75, 102, 123, 127, 24, 123, 87, 81, 93, 79,
                75, 19, 116, 105, 112, 117, 93, 91, 107, 121,
                113, 77, 118, 105, 1, 7, 8, 74, 110, 119,
                103, 107, 109, 97, 73, 111, 106, 108, 125, 107,
                105, 111, 119, 64, 85, 82, 66, 94, 91, 91,
                47, 37, 44, 58, 43, 44, 41, 34, 36, 38,
                46, 53, 47, 51, 45, 32, 41, 43, 25, 9,
                27, 13, 47, 13, 19, 16, 21, 61, 33, 39,
                59, 57, 19, 7, 1, 7, 11, 31, 3, 1,
                27, 15, 9, 15, 3, 11, 13, 11, 31, 26,
                10, 26, 29, 22, 14, 30, 30, 22, 4, 20,
                14, 3, 25, 1, 239, 243, 252, 249, 225, 230,
                226, 249, 235, 196, 206, 206, 212, 194, 192, 228,
                212, 213, 215, 205, 223, 203, 213, 210, 220, 230,
                222, 194, 195, 199, 196, 218, 248, 255, 237, 237,
                203, 225, 248, 228, 246, 250, 185, 177, 200, 232,
                234, 213, 246, 250, 246, 248, 236, 204, 217, 204,
                215, 221, 212, 199, 211, 197, 192, 208, 178, 137,
                157, 133, 137, 138, 141, 159, 129, 195, 146, 128,
                130, 142, 145, 150, 166, 171, 131, 132, 204, 204,
                204, 170, 155, 151, 149, 161, 153, 155, 141, 153,
                163, 165, 173, 254, 254, 142, 161, 175, 171, 164,
                181, 174, 179, 180, 142, 170, 179, 181, 155, 172,
                172, 169, 185, 185, 149, 178, 160, 159, 179, 178,
                176, 166, 105, 74, 76, 99, 65, 70, 66, 72,
                70, 112, 69, 70, 75, 66, 74, 81, 73, 111,
                74, 80, 83, 115, 85, 83, 87, 124, 70, 84,
                68, 69, 65, 91, 69, 121, 97, 110, 103, 97,
                109, 97, 34, 100, 101, 110, 107, 98, 112, 119,
                99, 59, 113, 106, 62, 107, 115, 114, 50, 127,
                113, 99, 113, 114, 58, 90, 24, 2, 15, 0,
                0, 14, 0, 77, 1, 22, 18, 23, 3, 20,
                68, 1, 19, 29, 30, 28, 12, 95, 26, 15,
                29, 30, 80, 5, 30, 18, 84, 22, 43, 39,
                43, 60, 34, 46, 56, 36, 45, 45, 96, 38,
                35, 40, 41, 32, 46, 41, 33, 119, 126, 13,
                57, 52, 63, 35, 63, 35, 34, 119, 32, 61,
                207, 139, 236, 241, 232, 129, 232, 213, 196, 243,
                193, 211, 210, 234, 193, 209, 219, 223, 217, 205,
                223, 241, 221, 208, 215, 147, 141, 145, 154, 151,
                229, 192, 235, 229, 252, 224, 250, 246, 172, 176,
                162, 199, 248, 231, 212, 226, 229, 225, 255, 233,
                215, 233, 234, 246, 243, 243, 225, 222, 241, 233,
                255, 250, 225, 248, 184, 142, 152, 136, 135, 157,
                184, 130, 142, 134, 146, 128, 136, 132, 129, 168,
                151, 219, 197, 217, 186, 135, 154, 175, 151, 131,
                145, 152, 132, 186, 149, 135, 161, 141, 186, 166,
                163, 239, 241, 237, 238, 227, 148, 174, 230, 250,
                228, 233, 250, 152, 183, 189, 187, 255, 225, 253,
                254, 243, 157, 176, 174, 190, 185, 160, 71, 111,
                65, 90, 94, 67, 77, 78, 71, 78, 69, 79,
                82, 106, 73, 5, 7, 27, 124, 65, 88, 118,
                81, 77, 93, 65, 68, 99, 83, 68, 65, 89,
                126, 88, 103, 124, 124, 108, 105, 67, 99, 110,
                101, 33, 59, 39, 40, 37, 74, 122, 106, 109,
                62, 34, 60, 49, 50, 86, 98, 99, 121, 101,
                52, 40, 74, 71, 72, 36, 11, 28, 31, 12,
                5, 6, 64, 92, 70, 75, 68, 54, 15, 24,
                27, 28, 13, 12, 92, 64, 82, 95, 80, 53,
                31, 22, 19, 27, 37, 56, 60, 32, 45, 60,
                108, 112, 98, 111, 96, 19, 35, 55, 37, 44,
                40, 22, 57, 43, 53, 44, 124, 96, 114, 127,
                112, 3, 51, 39, 53, 60, 216, 232, 201, 199,
                202, 198, 200, 204, 214, 198, 128, 156, 134, 139,
                132, 247, 223, 203, 217, 208, 204, 235, 211, 209,
                215, 193, 209, 223, 213, 210, 249, 216, 170, 182,
                168, 165, 174, 221, 233, 252, 247, 234, 242, 228,
                245, 213, 225, 243, 243, 254, 239, 185, 163, 191,
                176, 189, 223, 242, 233, 211, 243, 249, 241, 243,
                131, 159, 174, 155, 129, 130, 190, 136, 146, 130,
                137, 147, 178, 136, 136, 128, 136, 154, 150, 154,
                155, 223, 193, 221, 182, 139, 150, 180, 142, 135,
                155, 135, 190, 155, 169, 187, 186, 227, 236, 130,
                183, 183, 172, 168, 168, 162, 228, 248, 250, 247,
                248, 145, 177, 179, 185, 174, 242, 238, 240, 253,
                246, 152, 166, 188, 77, 66, 70, 72, 66, 15,
                17, 13, 102, 91, 70, 110, 84, 78, 67, 76,
                84, 90, 84, 105, 82, 94, 95, 88, 95, 86,
                94, 69, 102, 86, 70, 65, 42, 54, 40, 37,
                46, 78, 98, 106, 110, 102, 68, 100, 97, 117,
                97, 96, 105, 59, 37, 57, 50, 63, 83, 123,
                116, 96, 117, 101, 78, 55, 41, 53, 70, 75,
                39, 15, 8, 28, 9, 25, 59, 67, 93, 65,
                34, 31, 2, 32, 2, 11, 23, 11, 10, 60,
                9, 9, 62, 26, 30, 20, 37, 3, 21, 7,
                62, 19, 104, 116, 110, 99, 108, 30, 54, 34,
                50, 53, 31, 103, 121, 101, 118, 123, 29, 55,
                58, 7, 124, 96, 114, 127, 112, 20, 56, 51,
                13, 117, 151, 139, 132, 137, 250, 192, 195, 193,
                230, 202, 193, 204, 195, 211, 193, 215, 154, 134,
                152, 253, 198, 217, 232, 210, 221, 223, 224, 208,
                194, 223, 231, 208, 237, 230, 237, 231, 250, 220,
                248, 236, 240, 247, 160, 188, 166, 171, 164, 192,
                244, 255, 184, 164, 190, 179, 188, 206, 250, 242,
                226, 244, 242, 183, 169, 181, 198, 203, 164, 140,
                128, 136, 152, 133, 194, 222, 192, 165, 158, 129,
                176, 138, 149, 151, 168, 152, 138, 151, 143, 169,
                157, 156, 156, 181, 159, 150, 153, 144, 190, 174,
                186, 233, 243, 239, 224, 237, 145, 166, 167, 172,
                163, 169, 176, 182, 250, 230, 248, 245, 254, 140,
                189, 171, 183, 183, 156, 180, 184, 176, 160, 189,
                103, 70, 8, 20, 14, 107, 84, 75, 103, 91,
                80, 78, 84, 83, 119, 77, 95, 94, 76, 110,
                87, 91, 72, 85, 18, 14, 16, 29, 22, 127,
                81, 92, 109, 99, 124, 41, 51, 47, 32, 45,
                82, 98, 114, 117, 117, 39, 57, 37, 54, 59,
                91, 108, 106, 83, 117, 115, 119, 96, 48, 44,
                54, 59, 52, 82, 15, 4, 5, 12, 26, 29,
                21, 77, 95, 67, 76, 65, 50, 8, 11, 9,
                42, 26, 12, 17, 13, 95, 65, 93, 94, 83,
                36, 25, 31, 20, 31, 27, 47, 56, 59, 105,
                115, 111, 96, 109, 15, 34, 52, 36, 52, 46,
                37, 41, 122, 102, 120, 117, 126, 24, 61, 45,
                114, 110, 112, 21, 46, 49, 7, 61, 207, 206,
                220, 249, 194, 206, 207, 200, 207, 198, 206, 213,
                245, 207, 193, 192, 206, 155, 133, 153, 146, 159,
                243, 207, 219, 212, 217, 223, 238, 151, 137, 149,
                166, 171, 199, 251, 231, 232, 229, 227, 219, 163,
                189, 161, 170, 167, 212, 234, 233, 242, 236, 240,
                241, 241, 210, 232, 255, 241, 245, 227, 182, 170,
                180, 209, 146, 141, 171, 134, 131, 141, 133, 131,
                135, 135, 172, 128, 159, 136, 145, 145, 170, 151,
                153, 154, 155, 146, 153, 147, 134, 128, 208, 204,
                214, 219, 212, 173, 153, 191, 173, 185, 238, 242,
                236, 237, 186, 227, 224, 189, 230, 134, 180, 181,
                168, 180, 174, 188, 186, 255, 168, 178, 189, 191,
                253, 178, 179, 185, 160, 167, 79, 11, 88, 72,
                90, 71, 95, 13, 67, 81, 69, 1, 84, 66,
                85, 80, 83, 73, 93, 93, 30, 89, 83, 79,
                18, 86, 70, 84, 68, 78, 20, 70, 98, 110,
                109, 125, 32, 64, 121, 121, 110, 106, 110, 100,
                85, 79, 65, 64, 78, 75, 89, 75, 74, 64,
                83, 72, 70, 95, 89, 95, 83, 71, 85, 71,
                62, 52, 32, 38, 34, 42, 60, 44, 48, 55,
                63, 47, 39, 42, 33, 52, 47, 58, 54, 45,
                55, 43, 37, 46, 58, 54, 53, 37, 41, 62,
                58, 51, 5, 8, 29, 29, 17, 3, 5, 3,
                7, 28, 4, 21, 9, 8, 8, 26, 25, 30,
                22, 13, 27, 13, 3, 25, 17, 28, 29, 28,
                25, 25, 24, 28, 228, 238, 247, 234, 235, 225,
                248, 232, 240, 252, 228, 233, 227, 230, 224, 224,
                232, 159, 249, 250, 255, 251, 234, 248, 224, 242,
                243, 128, 134, 135, 141, 145, 206, 220, 207, 202,
                193, 203, 201, 221, 195, 196, 197, 192, 200, 212,
                205, 218, 171, 169, 173, 171, 186, 211, 201, 211,
                219, 199, 195, 197, 215, 213, 216, 208, 185, 191,
                169, 171, 162, 170, 160, 185, 187, 179, 165, 162,
                169, 169, 176, 172, 180, 174, 183, 172, 173, 172,
                147, 145, 155, 151, 208, 157, 159, 153, 145, 176,
                132, 143, 156, 136, 140, 131, 141, 148, 135, 145,
                148, 142, 137, 139, 228, 134, 159, 149, 140, 139,
                155, 255, 140, 156, 134, 155, 131, 235, 246, 153,
                155, 245, 107, 111, 108, 96, 122, 102, 99, 99,
                99, 111, 0, 106, 99, 117, 98, 5, 121, 116,
                117, 105, 123, 113, 111, 124, 102, 122, 127, 127,
                24, 23, 103, 125, 79, 78, 92, 41, 71, 92,
                44, 95, 71, 69, 69, 83, 67, 73, 71, 64,
                58, 84, 86, 85, 71, 49, 60, 94, 90, 86,
                83, 90, 54, 94, 90, 53, 41, 42, 37, 73,
                44, 42, 42, 34, 48, 38, 64, 34, 51, 51,
                48, 44, 52, 60, 86, 45, 49, 48, 48, 34,
                49, 54, 62, 37, 51, 37, 55, 58, 7, 6,
                7, 7, 2, 6, 2, 8, 29, 0, 5, 15,
                18, 2, 22, 26, 30, 123, 51, 41, 50, 27,
                4, 27, 127, 37, 57, 52, 56, 35, 61, 117,
                207, 194, 136, 193, 215, 217, 111, 9, 201, 208,
                217, 129, 232, 198, 234, 136, 154, 207, 217, 208,
                158, 124, 24, 126, 22, 193, 213, 197, 117, 1,
                218, 152, 235, 249, 254, 230, 228, 238, 162, 189,
                172, 160, 163, 162, 165, 164, 167, 166, 185, 187,
                224, 212, 247, 236, 239, 244, 252, 244, 176, 254,
                228, 254, 243, 252, 132, 138, 132, 201, 141, 154,
                158, 155, 135, 144, 206, 174, 148, 142, 131, 140,
                148, 154, 148, 214, 155, 135, 140, 146, 128, 135,
                208, 153, 153, 155, 145, 134, 234, 166, 161, 186,
                163, 174, 184, 174, 170, 237, 143, 179, 175, 160,
                173, 171, 187, 183, 247, 188, 166, 175, 179, 175,
                166, 243, 183, 180, 185, 186, 177, 161, 88, 82,
                8, 68, 71, 92, 65, 76, 86, 64, 72, 15,
                105, 85, 77, 66, 83, 85, 89, 85, 17, 90,
                68, 77, 93, 65, 68, 17, 70, 91, 85, 86,
                111, 102, 109, 103, 122, 47, 97, 100, 113, 110,
                97, 117, 101, 111, 42, 76, 116, 109, 121, 117,
                119, 123, 60, 114, 96, 122, 119, 120, 120, 118,
                120, 53, 46, 51, 46, 73, 13, 0, 3, 31,
                6, 10, 14, 0, 18, 2, 74, 51, 27, 23,
                17, 29, 31, 11, 21, 18, 28, 54, 20, 22,
                19, 54, 84, 72, 106, 103, 104, 11, 110, 114,
                108, 97, 98, 10, 46, 37, 35, 63, 100, 120,
                122, 11, 57, 48, 44, 115, 124, 11, 51, 63,
                37, 52, 118, 106, 116, 3, 207, 217, 220, 204,
                214, 247, 140, 144, 130, 143, 128, 248, 134, 154,
                132, 137, 154, 249, 205, 213, 217, 218, 156, 128,
                146, 227, 223, 221, 207, 219, 221, 219, 239, 221,
                237, 251, 250, 230, 239, 232, 241, 163, 189, 161,
                170, 167, 199, 233, 245, 232, 253, 253, 190, 162,
                188, 177, 178, 208, 241, 255, 213, 251, 251, 230,
                143, 169, 145, 175, 130, 142, 139, 205, 223, 195,
                163, 136, 148, 132, 136, 128, 214, 219, 170, 152,
                154, 150, 137, 142, 210, 206, 208, 189, 151, 149,
                145, 153, 136, 164, 176, 229, 238, 152, 165, 169,
                182, 171, 224, 252, 230, 235, 228, 151, 179, 188,
                176, 173, 254, 226, 252, 241, 242, 135, 191, 161,
                246, 234, 244, 133, 75, 89, 92, 101, 79, 77,
                73, 65, 118, 70, 88, 85, 6, 26, 4, 9,
                26, 111, 89, 75, 89, 90, 72, 29, 15, 19,
                28, 17, 116, 88, 76, 21, 55, 43, 36, 41,
                70, 110, 127, 65, 103, 98, 100, 100, 116, 39,
                57, 37, 106, 119, 104, 122, 30, 17, 28, 92,
                73, 114, 107, 210, 146, 212, 146, 214, 252, 168,
                255, 170, 202, 172, 202, 174, 212, 160, 215, 131,
                226, 205, 134, 225, 214, 22, 17, 20, 27
            };

            // Unmasks each byte in place by XORing it with the same key that masked it, because
            // XOR applied twice gives back the original value. The key depends only on position.
            // At i = 5 it is 5 XOR 170 = 175. At i = 300 the int result is 390, and the byte cast
            // keeps its low eight bits, 134. So the key pattern repeats every 256 positions. The
            // loop runs exactly once; running it again would mask the bytes again.
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)(data[i] ^ i ^ 170);
        }
    }
}
