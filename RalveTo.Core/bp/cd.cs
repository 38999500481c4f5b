/*
 * Keeps a table of 186 strings stored end to end as UTF-8 in one masked byte array, and hands each
 * one out through its own parameterless accessor. The static constructor creates an empty cache
 * array and the byte array, then unmasks every byte in place by XOR with its own index and 170, so
 * the data is readable before any accessor body runs. Each accessor returns its cache slot if it
 * is already filled; otherwise it calls Decode with a fixed slot, start offset and byte length.
 * Decode turns that slice into a string and stores it, so later calls skip the conversion. The
 * slices are contiguous: each offset equals the previous offset plus the previous length, from 0
 * up to 2991.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace bp;

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
class cd
{
    /// <summary>
    /// Holds masked bytes only between its assignment and the end of the unmasking loop in the
    /// static constructor. After that it holds the plain UTF-8 bytes that Decode slices by absolute
    /// offset, so inserting or removing a byte would shift every later slice and break each
    /// accessor that reads past that point.
    /// </summary>
    internal static byte[] encodedData;
    /// <summary>
    /// One entry per accessor, indexed by the slot number that accessor passes to Decode; null
    /// marks a string that has not been decoded yet. The accessors use indexes 0 through 185, so
    /// the array must keep at least the 186 entries the static constructor gives it.
    /// </summary>
    internal static string[] decodedCache;

    public static string A()
    {
        // Slot 0 opens the table at byte 0 and spans 34 bytes. The next slice therefore starts at
        // 0 + 34 = 34, which is the offset a() passes.
        return decodedCache[0] ?? Decode(0, 0, 34);
    }

    public static string a()
    {
        // On the first call the slot is null, so the ?? operator runs Decode, which fills the
        // slot; every later call returns the stored string without touching the byte array. Here
        // 34 + 3 = 37 gives the start for B().
        return decodedCache[1] ?? Decode(1, 34, 3);
    }

    public static string B()
    {
        // The slot advances by one per accessor, while the offset advances by the previous slice's
        // length. Here the slot is 2, the offset is 37 and the next start is 37 + 2 = 39.
        return decodedCache[2] ?? Decode(2, 37, 2);
    }

    public static string b()
    {
        // The layout is the same two-byte shape as slot 2: bytes 39 and 40, leaving 41 as the
        // start for C().
        return decodedCache[3] ?? Decode(3, 39, 2);
    }

    public static string C()
    {
        // Four bytes, 41 through 44. Because the length counts bytes, the result can have fewer
        // than four characters if the slice holds a multi-byte UTF-8 sequence.
        return decodedCache[4] ?? Decode(4, 41, 4);
    }

    public static string c()
    {
        // A single byte always decodes to exactly one character. It is the matching ASCII
        // character for values below 128, and a replacement character otherwise, since such a byte
        // cannot be a complete UTF-8 sequence by itself.
        return decodedCache[5] ?? Decode(5, 45, 1);
    }

    public static string D()
    {
        return decodedCache[6] ?? Decode(6, 46, 3);
    }

    public static string d()
    {
        // Five bytes from 49, ending at 53, so E() starts at 54.
        return decodedCache[7] ?? Decode(7, 49, 5);
    }

    public static string E()
    {
        // A 30-byte slice covering bytes 54 through 83. The result has at most 30 UTF-16
        // characters, and fewer if any multi-byte sequences are present.
        return decodedCache[8] ?? Decode(8, 54, 30);
    }

    public static string e()
    {
        // Starts at 84, which is 54 + 30 from slot 8, and reads 7 bytes up to 90.
        return decodedCache[9] ?? Decode(9, 84, 7);
    }

    public static string F()
    {
        return decodedCache[10] ?? Decode(10, 91, 3);
    }

    public static string f()
    {
        return decodedCache[11] ?? Decode(11, 94, 4);
    }

    public static string G()
    {
        return decodedCache[12] ?? Decode(12, 98, 6);
    }

    public static string g()
    {
        return decodedCache[13] ?? Decode(13, 104, 4);
    }

    public static string H()
    {
        return decodedCache[14] ?? Decode(14, 108, 7);
    }

    public static string h()
    {
        // Slots 15, 16 and 17 each take 9 bytes, at 115, 124 and 133. The three slices are
        // adjacent and end at 142, where J() begins.
        return decodedCache[15] ?? Decode(15, 115, 9);
    }

    public static string I()
    {
        return decodedCache[16] ?? Decode(16, 124, 9);
    }

    public static string i()
    {
        return decodedCache[17] ?? Decode(17, 133, 9);
    }

    public static string J()
    {
        return decodedCache[18] ?? Decode(18, 142, 10);
    }

    public static string j()
    {
        // Eleven bytes from 152; 152 + 11 = 163 is where K() reads.
        return decodedCache[19] ?? Decode(19, 152, 11);
    }

    public static string K()
    {
        return decodedCache[20] ?? Decode(20, 163, 4);
    }

    public static string k()
    {
        return decodedCache[21] ?? Decode(21, 167, 5);
    }

    public static string L()
    {
        return decodedCache[22] ?? Decode(22, 172, 7);
    }

    public static string l()
    {
        return decodedCache[23] ?? Decode(23, 179, 7);
    }

    public static string M()
    {
        return decodedCache[24] ?? Decode(24, 186, 7);
    }

    public static string m()
    {
        return decodedCache[25] ?? Decode(25, 193, 9);
    }

    public static string N()
    {
        // Twenty-one bytes from 202. The slice ends at 223, which is the offset n() uses.
        return decodedCache[26] ?? Decode(26, 202, 21);
    }

    public static string n()
    {
        return decodedCache[27] ?? Decode(27, 223, 6);
    }

    public static string O()
    {
        // Fourteen bytes from 229, ending at 242, so o() starts at 243.
        return decodedCache[28] ?? Decode(28, 229, 14);
    }

    public static string o()
    {
        return decodedCache[29] ?? Decode(29, 243, 9);
    }

    public static string P()
    {
        return decodedCache[30] ?? Decode(30, 252, 7);
    }

    public static string p()
    {
        return decodedCache[31] ?? Decode(31, 259, 12);
    }

    public static string Q()
    {
        return decodedCache[32] ?? Decode(32, 271, 9);
    }

    public static string q()
    {
        return decodedCache[33] ?? Decode(33, 280, 15);
    }

    public static string R()
    {
        // Eighteen bytes, 295 through 312. Slot 35 picks up at 313.
        return decodedCache[34] ?? Decode(34, 295, 18);
    }

    public static string r()
    {
        return decodedCache[35] ?? Decode(35, 313, 8);
    }

    public static string S()
    {
        return decodedCache[36] ?? Decode(36, 321, 14);
    }

    public static string s()
    {
        // Ends at 335 + 15 = 350, which is the start shared by the next two slots.
        return decodedCache[37] ?? Decode(37, 335, 15);
    }

    public static string T()
    {
        // A zero length means this slot decodes to an empty string. An empty string is not null,
        // so the first call stores it and later calls return the stored value through the ?? test
        // instead of decoding again.
        return decodedCache[38] ?? Decode(38, 350, 0);
    }

    public static string t()
    {
        // This slot also starts at 350 because the empty slot 38 uses no bytes. Its 42 bytes run
        // through index 391.
        return decodedCache[39] ?? Decode(39, 350, 42);
    }

    public static string U()
    {
        // Forty-six bytes from 392, the longest slice up to this point; 392 + 46 = 438 is where
        // u() reads.
        return decodedCache[40] ?? Decode(40, 392, 46);
    }

    public static string u()
    {
        return decodedCache[41] ?? Decode(41, 438, 15);
    }

    public static string V()
    {
        return decodedCache[42] ?? Decode(42, 453, 12);
    }

    public static string v()
    {
        // Fifteen bytes from 465 end at 479, handing 480 to W().
        return decodedCache[43] ?? Decode(43, 465, 15);
    }

    public static string W()
    {
        return decodedCache[44] ?? Decode(44, 480, 21);
    }

    public static string w()
    {
        return decodedCache[45] ?? Decode(45, 501, 15);
    }

    public static string X()
    {
        return decodedCache[46] ?? Decode(46, 516, 13);
    }

    public static string x()
    {
        // Twenty-one bytes from 529 run up to 549, so Y() begins at 550.
        return decodedCache[47] ?? Decode(47, 529, 21);
    }

    public static string Y()
    {
        return decodedCache[48] ?? Decode(48, 550, 13);
    }

    public static string y()
    {
        return decodedCache[49] ?? Decode(49, 563, 21);
    }

    public static string Z()
    {
        return decodedCache[50] ?? Decode(50, 584, 21);
    }

    public static string z()
    {
        // Nineteen bytes from 605 end at 623, giving 624 to aA().
        return decodedCache[51] ?? Decode(51, 605, 19);
    }

    public static string aA()
    {
        return decodedCache[52] ?? Decode(52, 624, 15);
    }

    public static string aa()
    {
        // Twenty-three bytes from 639; the next slot, aB(), takes another 23 starting at 662.
        return decodedCache[53] ?? Decode(53, 639, 23);
    }

    public static string aB()
    {
        return decodedCache[54] ?? Decode(54, 662, 23);
    }

    public static string ab()
    {
        return decodedCache[55] ?? Decode(55, 685, 25);
    }

    public static string aC()
    {
        return decodedCache[56] ?? Decode(56, 710, 23);
    }

    public static string ac()
    {
        return decodedCache[57] ?? Decode(57, 733, 18);
    }

    public static string aD()
    {
        return decodedCache[58] ?? Decode(58, 751, 23);
    }

    public static string ad()
    {
        return decodedCache[59] ?? Decode(59, 774, 20);
    }

    public static string aE()
    {
        // Twenty-six bytes from 794, ending at 819; ae() starts at 820.
        return decodedCache[60] ?? Decode(60, 794, 26);
    }

    public static string ae()
    {
        return decodedCache[61] ?? Decode(61, 820, 22);
    }

    public static string aF()
    {
        return decodedCache[62] ?? Decode(62, 842, 13);
    }

    public static string af()
    {
        return decodedCache[63] ?? Decode(63, 855, 22);
    }

    public static string aG()
    {
        // Twenty-eight bytes from 877; 877 + 28 = 905 is the offset ag() uses.
        return decodedCache[64] ?? Decode(64, 877, 28);
    }

    public static string ag()
    {
        return decodedCache[65] ?? Decode(65, 905, 24);
    }

    public static string aH()
    {
        return decodedCache[66] ?? Decode(66, 929, 26);
    }

    public static string ah()
    {
        return decodedCache[67] ?? Decode(67, 955, 19);
    }

    public static string aI()
    {
        return decodedCache[68] ?? Decode(68, 974, 19);
    }

    public static string ai()
    {
        return decodedCache[69] ?? Decode(69, 993, 20);
    }

    public static string aJ()
    {
        return decodedCache[70] ?? Decode(70, 1013, 21);
    }

    public static string aj()
    {
        return decodedCache[71] ?? Decode(71, 1034, 18);
    }

    public static string aK()
    {
        // Twenty-seven bytes from 1052, through 1078; ak() reads from 1079.
        return decodedCache[72] ?? Decode(72, 1052, 27);
    }

    public static string ak()
    {
        return decodedCache[73] ?? Decode(73, 1079, 20);
    }

    public static string aL()
    {
        return decodedCache[74] ?? Decode(74, 1099, 22);
    }

    public static string al()
    {
        return decodedCache[75] ?? Decode(75, 1121, 26);
    }

    public static string aM()
    {
        return decodedCache[76] ?? Decode(76, 1147, 26);
    }

    public static string am()
    {
        // Thirty bytes from 1173, ending at 1202, so aN() starts at 1203.
        return decodedCache[77] ?? Decode(77, 1173, 30);
    }

    public static string aN()
    {
        return decodedCache[78] ?? Decode(78, 1203, 23);
    }

    public static string an()
    {
        return decodedCache[79] ?? Decode(79, 1226, 27);
    }

    public static string aO()
    {
        return decodedCache[80] ?? Decode(80, 1253, 28);
    }

    public static string ao()
    {
        return decodedCache[81] ?? Decode(81, 1281, 29);
    }

    public static string aP()
    {
        return decodedCache[82] ?? Decode(82, 1310, 26);
    }

    public static string ap()
    {
        // Thirty-five bytes from 1336, ending at 1370; aQ() reads from 1371.
        return decodedCache[83] ?? Decode(83, 1336, 35);
    }

    public static string aQ()
    {
        return decodedCache[84] ?? Decode(84, 1371, 11);
    }

    public static string aq()
    {
        return decodedCache[85] ?? Decode(85, 1382, 15);
    }

    public static string aR()
    {
        // Four bytes at 1397, followed by five at 1401 for ar(). Short slices like these keep the
        // same cache-then-decode path as long ones.
        return decodedCache[86] ?? Decode(86, 1397, 4);
    }

    public static string ar()
    {
        return decodedCache[87] ?? Decode(87, 1401, 5);
    }

    public static string aS()
    {
        // Two bytes at 1406 and 1407. They form one character if they are a single two-byte UTF-8
        // sequence, and two characters otherwise.
        return decodedCache[88] ?? Decode(88, 1406, 2);
    }

    public static string @as()
    {
        // The @ prefix lets the C# keyword as serve as a method name. The slot follows the usual
        // pattern, with 12 bytes from 1408 ending at 1419.
        return decodedCache[89] ?? Decode(89, 1408, 12);
    }

    public static string aT()
    {
        return decodedCache[90] ?? Decode(90, 1420, 7);
    }

    public static string at()
    {
        return decodedCache[91] ?? Decode(91, 1427, 11);
    }

    public static string aU()
    {
        // Twenty bytes from 1438; 1438 + 20 = 1458 is the start for au().
        return decodedCache[92] ?? Decode(92, 1438, 20);
    }

    public static string au()
    {
        return decodedCache[93] ?? Decode(93, 1458, 7);
    }

    public static string aV()
    {
        return decodedCache[94] ?? Decode(94, 1465, 8);
    }

    public static string av()
    {
        return decodedCache[95] ?? Decode(95, 1473, 7);
    }

    public static string aW()
    {
        return decodedCache[96] ?? Decode(96, 1480, 9);
    }

    public static string aw()
    {
        return decodedCache[97] ?? Decode(97, 1489, 6);
    }

    public static string aX()
    {
        // Slot 98 and slot 99 each take 12 bytes, at 1495 and 1507, together ending at 1518.
        return decodedCache[98] ?? Decode(98, 1495, 12);
    }

    public static string ax()
    {
        return decodedCache[99] ?? Decode(99, 1507, 12);
    }

    public static string aY()
    {
        return decodedCache[100] ?? Decode(100, 1519, 7);
    }

    public static string ay()
    {
        return decodedCache[101] ?? Decode(101, 1526, 6);
    }

    public static string aZ()
    {
        return decodedCache[102] ?? Decode(102, 1532, 11);
    }

    public static string az()
    {
        return decodedCache[103] ?? Decode(103, 1543, 5);
    }

    public static string BA()
    {
        // Slots 104, 105 and 106 each read 9 bytes, at 1548, 1557 and 1566, so Bb() starts at
        // 1575.
        return decodedCache[104] ?? Decode(104, 1548, 9);
    }

    public static string Ba()
    {
        return decodedCache[105] ?? Decode(105, 1557, 9);
    }

    public static string BB()
    {
        return decodedCache[106] ?? Decode(106, 1566, 9);
    }

    public static string Bb()
    {
        return decodedCache[107] ?? Decode(107, 1575, 10);
    }

    public static string BC()
    {
        return decodedCache[108] ?? Decode(108, 1585, 10);
    }

    public static string Bc()
    {
        return decodedCache[109] ?? Decode(109, 1595, 6);
    }

    public static string BD()
    {
        return decodedCache[110] ?? Decode(110, 1601, 10);
    }

    public static string Bd()
    {
        return decodedCache[111] ?? Decode(111, 1611, 14);
    }

    public static string BE()
    {
        // Fifteen bytes from 1625, ending at 1639, where the 60-byte slice of Be() begins.
        return decodedCache[112] ?? Decode(112, 1625, 15);
    }

    public static string Be()
    {
        // Sixty bytes from 1640 to 1699; the next slot starts at 1700.
        return decodedCache[113] ?? Decode(113, 1640, 60);
    }

    public static string BF()
    {
        // Forty-eight bytes from 1700, ending at 1747; Bf() continues at 1748.
        return decodedCache[114] ?? Decode(114, 1700, 48);
    }

    public static string Bf()
    {
        return decodedCache[115] ?? Decode(115, 1748, 7);
    }

    public static string BG()
    {
        return decodedCache[116] ?? Decode(116, 1755, 8);
    }

    public static string Bg()
    {
        // Forty-two bytes from 1763, up to 1804; BH() starts at 1805.
        return decodedCache[117] ?? Decode(117, 1763, 42);
    }

    public static string BH()
    {
        return decodedCache[118] ?? Decode(118, 1805, 9);
    }

    public static string Bh()
    {
        return decodedCache[119] ?? Decode(119, 1814, 9);
    }

    public static string BI()
    {
        return decodedCache[120] ?? Decode(120, 1823, 9);
    }

    public static string Bi()
    {
        return decodedCache[121] ?? Decode(121, 1832, 6);
    }

    public static string BJ()
    {
        // Twenty bytes from 1838 end at 1857. The next three slots take 13 bytes each, at 1858,
        // 1871 and 1884.
        return decodedCache[122] ?? Decode(122, 1838, 20);
    }

    public static string Bj()
    {
        return decodedCache[123] ?? Decode(123, 1858, 13);
    }

    public static string BK()
    {
        return decodedCache[124] ?? Decode(124, 1871, 13);
    }

    public static string Bk()
    {
        return decodedCache[125] ?? Decode(125, 1884, 13);
    }

    public static string BL()
    {
        return decodedCache[126] ?? Decode(126, 1897, 19);
    }

    public static string Bl()
    {
        return decodedCache[127] ?? Decode(127, 1916, 13);
    }

    public static string BM()
    {
        // Twenty-two bytes from 1929, ending at 1950; Bm() reads from 1951.
        return decodedCache[128] ?? Decode(128, 1929, 22);
    }

    public static string Bm()
    {
        return decodedCache[129] ?? Decode(129, 1951, 14);
    }

    public static string BN()
    {
        return decodedCache[130] ?? Decode(130, 1965, 18);
    }

    public static string Bn()
    {
        return decodedCache[131] ?? Decode(131, 1983, 8);
    }

    public static string BO()
    {
        return decodedCache[132] ?? Decode(132, 1991, 22);
    }

    public static string Bo()
    {
        // Twenty-four bytes from 2013; 2013 + 24 = 2037 is the start of BP().
        return decodedCache[133] ?? Decode(133, 2013, 24);
    }

    public static string BP()
    {
        return decodedCache[134] ?? Decode(134, 2037, 6);
    }

    public static string Bp()
    {
        // A one-byte slice at 2043, so this slot always yields a single character.
        return decodedCache[135] ?? Decode(135, 2043, 1);
    }

    public static string BQ()
    {
        // Two bytes at 2044 and 2045, right after the single byte of slot 135; Bq() starts at
        // 2046.
        return decodedCache[136] ?? Decode(136, 2044, 2);
    }

    public static string Bq()
    {
        return decodedCache[137] ?? Decode(137, 2046, 9);
    }

    public static string BR()
    {
        return decodedCache[138] ?? Decode(138, 2055, 7);
    }

    public static string Br()
    {
        return decodedCache[139] ?? Decode(139, 2062, 7);
    }

    public static string BS()
    {
        return decodedCache[140] ?? Decode(140, 2069, 6);
    }

    public static string Bs()
    {
        // Two bytes at 2075 and 2076, leaving 2077 for BT().
        return decodedCache[141] ?? Decode(141, 2075, 2);
    }

    public static string BT()
    {
        return decodedCache[142] ?? Decode(142, 2077, 5);
    }

    public static string Bt()
    {
        return decodedCache[143] ?? Decode(143, 2082, 8);
    }

    public static string BU()
    {
        return decodedCache[144] ?? Decode(144, 2090, 14);
    }

    public static string Bu()
    {
        return decodedCache[145] ?? Decode(145, 2104, 15);
    }

    public static string BV()
    {
        return decodedCache[146] ?? Decode(146, 2119, 13);
    }

    public static string Bv()
    {
        return decodedCache[147] ?? Decode(147, 2132, 13);
    }

    public static string BW()
    {
        return decodedCache[148] ?? Decode(148, 2145, 13);
    }

    public static string Bw()
    {
        return decodedCache[149] ?? Decode(149, 2158, 10);
    }

    public static string BX()
    {
        // Twenty-four bytes from 2168, ending at 2191; Bx() starts at 2192.
        return decodedCache[150] ?? Decode(150, 2168, 24);
    }

    public static string Bx()
    {
        return decodedCache[151] ?? Decode(151, 2192, 12);
    }

    public static string BY()
    {
        return decodedCache[152] ?? Decode(152, 2204, 10);
    }

    public static string By()
    {
        return decodedCache[153] ?? Decode(153, 2214, 12);
    }

    public static string BZ()
    {
        return decodedCache[154] ?? Decode(154, 2226, 11);
    }

    public static string Bz()
    {
        return decodedCache[155] ?? Decode(155, 2237, 13);
    }

    public static string bA()
    {
        return decodedCache[156] ?? Decode(156, 2250, 11);
    }

    public static string ba()
    {
        return decodedCache[157] ?? Decode(157, 2261, 11);
    }

    public static string bB()
    {
        // Thirty-two bytes from 2272, ending at 2303; bb() begins at 2304.
        return decodedCache[158] ?? Decode(158, 2272, 32);
    }

    public static string bb()
    {
        return decodedCache[159] ?? Decode(159, 2304, 31);
    }

    public static string bC()
    {
        return decodedCache[160] ?? Decode(160, 2335, 24);
    }

    public static string bc()
    {
        return decodedCache[161] ?? Decode(161, 2359, 28);
    }

    public static string bD()
    {
        return decodedCache[162] ?? Decode(162, 2387, 24);
    }

    public static string bd()
    {
        // Seventy-two bytes from 2411, the longest slice in the table, ending at 2482.
        return decodedCache[163] ?? Decode(163, 2411, 72);
    }

    public static string bE()
    {
        return decodedCache[164] ?? Decode(164, 2483, 14);
    }

    public static string be()
    {
        return decodedCache[165] ?? Decode(165, 2497, 11);
    }

    public static string bF()
    {
        return decodedCache[166] ?? Decode(166, 2508, 14);
    }

    public static string bf()
    {
        return decodedCache[167] ?? Decode(167, 2522, 19);
    }

    public static string bG()
    {
        // Another one-byte slice, at 2541, so this slot also yields exactly one character.
        return decodedCache[168] ?? Decode(168, 2541, 1);
    }

    public static string bg()
    {
        return decodedCache[169] ?? Decode(169, 2542, 12);
    }

    public static string bH()
    {
        return decodedCache[170] ?? Decode(170, 2554, 9);
    }

    public static string bh()
    {
        return decodedCache[171] ?? Decode(171, 2563, 13);
    }

    public static string bI()
    {
        return decodedCache[172] ?? Decode(172, 2576, 13);
    }

    public static string bi()
    {
        return decodedCache[173] ?? Decode(173, 2589, 8);
    }

    public static string bJ()
    {
        return decodedCache[174] ?? Decode(174, 2597, 26);
    }

    public static string bj()
    {
        // Forty-six bytes from 2623; 2623 + 46 = 2669 is the start of bK().
        return decodedCache[175] ?? Decode(175, 2623, 46);
    }

    public static string bK()
    {
        return decodedCache[176] ?? Decode(176, 2669, 30);
    }

    public static string bk()
    {
        return decodedCache[177] ?? Decode(177, 2699, 25);
    }

    public static string bL()
    {
        return decodedCache[178] ?? Decode(178, 2724, 33);
    }

    public static string bl()
    {
        return decodedCache[179] ?? Decode(179, 2757, 38);
    }

    public static string bM()
    {
        // Forty-one bytes from 2795, ending at 2835; bm() reads from 2836.
        return decodedCache[180] ?? Decode(180, 2795, 41);
    }

    public static string bm()
    {
        return decodedCache[181] ?? Decode(181, 2836, 39);
    }

    public static string bN()
    {
        return decodedCache[182] ?? Decode(182, 2875, 33);
    }

    public static string bn()
    {
        // Seventy-one bytes from 2908, through 2978, the second longest slice.
        return decodedCache[183] ?? Decode(183, 2908, 71);
    }

    public static string bO()
    {
        return decodedCache[184] ?? Decode(184, 2979, 7);
    }

    public static string bo()
    {
        // Slot 185 is the last index the 186-entry cache allows. Its 5 bytes end at 2986 + 5 =
        // 2991, the end of the last slice in the table.
        return decodedCache[185] ?? Decode(185, 2986, 5);
    }

    /// <summary>
    /// Runs once, before the first access to any static member of the class, so every accessor sees
    /// an allocated cache and an unmasked byte array. Because the class declares this constructor
    /// explicitly, the runtime runs it at that first access and not earlier.
    /// </summary>
    static cd()
    {
        // Created with every entry null, so the ?? test in each accessor triggers exactly one
        // Decode per slot on the first call.
        decodedCache = new string[186];
        // The bytes are stored masked. Each value here is the plain UTF-8 byte XORed with its
        // index and with 170, and the loop below reverses that.
        encodedData = new byte[]
        {
            250, 248, 228, 231, 235, 252, 248, 242, 236, 230, 243, 245, 239, 233, 227, 250, 249, 238, 234, 239,
            251, 224, 232, 242, 254, 246, 226, 240, 248, 244, 241, 234, 199, 198, 231, 239, 232, 231, 172, 189,
            178, 238, 233, 239, 166, 244, 180, 171, 185, 254, 252, 254, 251, 236, 222, 248, 245, 250, 254, 195,
            249, 224, 180, 248, 159, 152, 156, 201, 140, 138, 204, 142, 131, 143, 140, 132, 130, 199, 130, 140,
            136, 136, 140, 215, 174, 144, 149, 147, 134, 193, 180, 209, 141, 215, 172, 213, 247, 235, 228, 233,
            151, 239, 241, 237, 128, 129, 175, 185, 139, 174, 170, 157, 250, 230, 248, 245, 254, 146, 181, 179,
            139, 243, 237, 241, 250, 247, 153, 180, 82, 115, 8, 20, 14, 3, 12, 96, 67, 91, 121, 1, 27, 7, 8, 5,
            109, 82, 92, 77, 86, 31, 1, 29, 30, 19, 120, 84, 95, 80, 92, 65, 42, 54, 40, 76, 106, 104, 105, 85,
            51, 35, 61, 33, 42, 39, 93, 52, 58, 38, 56, 53, 62, 71, 46, 61, 47, 51, 60, 49, 79, 37, 52, 40, 74,
            71, 72, 36, 7, 1, 52, 77, 95, 67, 48, 8, 21, 19, 1, 9, 19, 8, 12, 24, 94, 16, 18, 93, 6, 10, 24, 27,
            181, 211, 90, 5, 37, 34, 38, 61, 61, 4, 45, 38, 49, 44, 41, 50, 54, 62, 54, 54, 46, 152, 238, 23,
            59, 51, 53, 54, 51, 62, 32, 48, 21, 122, 63, 48, 194, 210, 219, 249, 193, 221, 222, 204, 209, 207,
            201, 212, 213, 204, 197, 235, 207, 212, 212, 208, 206, 222, 208, 220, 252, 214, 220, 216, 196, 210,
            221, 222, 73, 47, 250, 224, 253, 251, 229, 198, 227, 232, 243, 238, 239, 244, 246, 224, 244, 252,
            249, 234, 237, 246, 240, 233, 243, 195, 255, 227, 228, 246, 231, 184, 185, 191, 43, 77, 134, 155,
            133, 159, 141, 140, 148, 149, 137, 149, 141, 160, 138, 56, 92, 146, 155, 140, 151, 146, 128, 150,
            158, 150, 151, 132, 166, 144, 163, 160, 11, 109, 238, 187, 173, 191, 180, 170, 180, 178, 163, 162,
            228, 179, 25, 127, 176, 176, 176, 171, 31, 121, 17, 119, 190, 241, 229, 247, 164, 188, 89, 95, 77,
            93, 90, 236, 136, 3, 101, 81, 79, 84, 86, 29, 4, 74, 84, 94, 24, 92, 70, 75, 89, 83, 70, 31, 16, 90,
            83, 78, 20, 84, 100, 111, 40, 111, 98, 110, 107, 45, 114, 102, 114, 33, 118, 107, 101, 102, 127,
            118, 125, 119, 106, 49, 82, 120, 97, 103, 121, 127, 113, 68, 113, 97, 30, 2, 6, 14, 29, 36, 9, 31,
            4, 52, 9, 5, 18, 15, 68, 88, 90, 87, 88, 60, 26, 24, 25, 48, 19, 1, 23, 24, 24, 87, 73, 85, 102, 107,
            9, 37, 34, 32, 59, 5, 45, 47, 37, 15, 35, 52, 48, 44, 52, 60, 120, 100, 126, 115, 124, 9, 61, 60, 60,
            28, 55, 37, 51, 60, 196, 139, 149, 137, 130, 143, 235, 223, 203, 199, 243, 213, 195, 215, 132, 152,
            154, 151, 152, 248, 208, 216, 208, 216, 225, 199, 213, 193, 242, 210, 211, 199, 239, 238, 251, 169,
            179, 175, 160, 173, 209, 247, 242, 224, 242, 226, 227, 252, 186, 166, 184, 181, 190, 203, 238, 228,
            211, 255, 252, 194, 226, 229, 245, 225, 143, 140, 129, 140, 157, 207, 209, 205, 206, 195, 181, 146,
            131, 166, 136, 137, 169, 148, 138, 141, 177, 141, 152, 152, 128, 128, 208, 204, 214, 219, 212, 167,
            171, 165, 172, 166, 163, 157, 169, 190, 182, 162, 178, 181, 181, 231, 249, 229, 246, 251, 138, 184,
            176, 187, 179, 176, 129, 182, 181, 181, 246, 234, 244, 249, 10, 104, 71, 71, 77, 78, 90, 68, 86, 90,
            116, 73, 84, 66, 87, 77, 85, 87, 92, 25, 3, 31, 16, 29, 103, 64, 85, 116, 78, 86, 87, 65, 77, 121,
            97, 109, 93, 106, 109, 127, 97, 107, 32, 60, 38, 43, 36, 80, 105, 126, 75, 96, 115, 114, 121, 105,
            96, 106, 66, 116, 114, 98, 119, 97, 3, 4, 6, 73, 83, 79, 64, 77, 35, 7, 1, 17, 18, 14, 18, 0, 40, 30,
            30, 16, 16, 26, 17, 24, 28, 7, 80, 76, 86, 91, 84, 56, 35, 37, 26, 44, 40, 38, 34, 40, 17, 55, 37,
            49, 102, 122, 100, 105, 122, 9, 61, 63, 55, 49, 57, 14, 59, 41, 53, 23, 36, 54, 55, 33, 195, 196,
            198, 137, 147, 143, 128, 141, 239, 194, 216, 243, 195, 193, 205, 203, 223, 247, 221, 207, 219, 211,
            207, 157, 143, 147, 156, 145, 228, 210, 210, 220, 228, 238, 203, 232, 224, 235, 229, 233, 227, 247,
            229, 192, 232, 224, 232, 224, 233, 187, 165, 185, 178, 191, 221, 243, 245, 255, 245, 195, 243, 241,
            253, 251, 143, 167, 141, 159, 139, 131, 159, 205, 223, 195, 204, 193, 181, 143, 129, 128, 142, 188,
            153, 137, 222, 194, 220, 209, 210, 190, 145, 137, 165, 159, 145, 144, 190, 130, 166, 186, 186, 174,
            162, 174, 167, 176, 224, 252, 230, 235, 228, 132, 190, 186, 168, 173, 183, 169, 185, 156, 188, 180,
            188, 180, 132, 178, 178, 188, 68, 78, 69, 76, 64, 91, 12, 16, 2, 15, 0, 108, 79, 73, 101, 75, 93, 87,
            93, 106, 74, 90, 76, 121, 87, 84, 66, 84, 83, 68, 20, 8, 42, 39, 40, 92, 125, 106, 79, 98, 108, 119,
            97, 98, 114, 87, 107, 108, 116, 111, 75, 124, 127, 109, 127, 117, 50, 46, 48, 61, 54, 66, 103, 112,
            58, 10, 26, 29, 62, 14, 5, 31, 11, 13, 7, 65, 91, 71, 72, 69, 54, 30, 30, 13, 59, 27, 27, 24, 63, 18,
            2, 22, 31, 25, 84, 72, 106, 103, 104, 27, 39, 40, 36, 57, 7, 39, 39, 36, 11, 38, 54, 34, 51, 53, 120,
            100, 126, 115, 124, 31, 61, 39, 36, 62, 59, 18, 48, 50, 207, 230, 201, 219, 201, 198, 194, 141, 159,
            131, 140, 129, 242, 200, 212, 224, 222, 220, 221, 244, 223, 205, 219, 212, 220, 147, 141, 145, 154,
            151, 230, 208, 231, 229, 233, 231, 250, 204, 249, 249, 214, 236, 239, 237, 194, 238, 229, 232, 255,
            239, 253, 235, 190, 162, 188, 177, 178, 214, 254, 240, 244, 251, 241, 197, 152, 132, 142, 128, 130,
            134, 130, 138, 194, 222, 192, 205, 198, 162, 138, 132, 152, 151, 157, 181, 145, 156, 157, 145, 160,
            150, 128, 144, 159, 133, 212, 200, 234, 231, 232, 156, 189, 170, 130, 171, 178, 128, 161, 175, 162,
            174, 160, 164, 174, 190, 139, 188, 191, 173, 191, 181, 242, 238, 240, 253, 246, 130, 167, 176, 111,
            93, 71, 69, 91, 91, 69, 66, 76, 66, 82, 88, 117, 66, 69, 87, 89, 83, 24, 4, 30, 19, 28, 120, 68, 92,
            92, 68, 66, 94, 91, 91, 107, 121, 113, 68, 123, 123, 109, 121, 107, 108, 110, 66, 105, 114, 106,
            113, 58, 38, 56, 53, 62, 74, 111, 120, 91, 126, 96, 126, 100, 99, 85, 121, 3, 12, 6, 4, 11, 1, 24,
            77, 95, 67, 76, 65, 52, 2, 23, 10, 22, 13, 29, 29, 50, 26, 26, 9, 55, 23, 23, 20, 59, 22, 6, 18, 35,
            37, 104, 116, 110, 99, 108, 31, 39, 48, 47, 45, 48, 34, 32, 23, 51, 60, 48, 45, 27, 59, 59, 56, 31,
            50, 34, 54, 63, 57, 116, 104, 138, 135, 136, 251, 203, 220, 195, 193, 212, 198, 196, 227, 201, 211,
            208, 202, 215, 254, 220, 222, 219, 242, 221, 207, 213, 218, 222, 145, 139, 151, 152, 149, 216, 238,
            251, 230, 226, 249, 233, 233, 214, 236, 240, 196, 226, 224, 225, 200, 251, 233, 255, 240, 240, 191,
            161, 189, 190, 179, 194, 244, 229, 248, 248, 227, 143, 143, 186, 140, 131, 129, 141, 131, 150, 160,
            149, 149, 178, 136, 139, 137, 190, 146, 153, 148, 155, 139, 153, 143, 210, 206, 208, 221, 214, 186,
            157, 155, 141, 170, 184, 233, 243, 239, 224, 237, 131, 173, 167, 173, 163, 129, 168, 170, 181, 169,
            248, 228, 254, 143, 189, 175, 166, 154, 180, 241, 235, 247, 244, 246, 122, 74, 90, 93, 122, 74, 65,
            93, 78, 66, 84, 68, 104, 70, 73, 64, 26, 6, 24, 21, 30, 124, 78, 88, 83, 71, 85, 17, 11, 23, 24, 21,
            78, 110, 110, 104, 123, 99, 120, 92, 119, 98, 110, 117, 111, 115, 125, 37, 39, 59, 75, 52, 127, 126,
            112, 105, 125, 64, 61, 122, 127, 114, 102, 103, 15, 41, 9, 7, 15, 14, 2, 4, 55, 17, 1, 13, 15, 18,
            23, 14, 27, 41, 29, 23, 25, 30, 15, 54, 27, 22, 27, 26, 25, 87, 183, 237, 120, 126, 120, 5, 43, 57,
            53, 109, 105, 99, 33, 52, 45, 44, 43, 9, 119, 48, 45, 53, 51, 62, 23, 50, 62, 62, 57, 62, 29, 34,
            33, 38, 195, 192, 221, 197, 195, 198, 195, 225, 203, 208, 212, 192, 246, 206, 207, 206, 207, 215,
            221, 207, 199, 233, 213, 211, 221, 223, 217, 194, 194, 214, 231, 192, 255, 229, 230, 224, 229, 238,
            255, 198, 235, 234, 236, 224, 245, 238, 237, 245, 243, 208, 237, 245, 243, 254, 188, 168, 167, 81,
            32, 194, 255, 229, 228, 229, 131, 165, 141, 133, 135, 44, 90, 205, 214, 211, 208, 170, 143, 142, 136,
            132, 218, 207, 202, 201, 61, 104, 207, 200, 194, 167, 51, 85, 143, 131, 145, 213, 248, 255, 248, 10,
            89, 253, 252, 253, 145, 186, 185, 175, 181, 178, 177, 171, 180, 186, 180, 173, 191, 190, 178, 253,
            190, 166, 187, 184, 162, 162, 184, 185, 79, 11, 71, 90, 79, 67, 64, 72, 2, 70, 73, 1, 80, 72, 77, 5,
            73, 90, 84, 85, 87, 94, 28, 81, 91, 64, 243, 149, 93, 94, 81, 71, 126, 100, 105, 39, 91, 99, 103,
            98, 105, 108, 110, 117, 115, 114, 118, 108, 58, 111, 121, 107, 104, 118, 104, 110, 119, 118, 48,
            103, 213, 179, 124, 124, 4, 31, 171, 205, 173, 203, 2, 77, 81, 67, 16, 8, 21, 19, 1, 17, 14, 184,
            220, 87, 17, 10, 8, 17, 27, 29, 21, 0, 3, 22, 26, 1, 35, 63, 49, 2, 47, 63, 60, 44, 46, 38, 45, 130,
            226, 132, 224, 55, 153, 255, 54, 121, 49, 49, 124, 50, 62, 39, 49, 39, 55, 119, 34, 150, 14, 195,
            193, 199, 218, 108, 8, 110, 6, 205, 128, 144, 136, 211, 204, 204, 217, 208, 214, 220, 205, 204, 236,
            209, 211, 208, 213, 220, 211, 217, 192, 229, 235, 249, 252, 192, 234, 175, 177, 173, 174, 163, 216,
            161, 187, 167, 168, 165, 200, 244, 236, 248, 234, 246, 243, 243, 214, 246, 247, 227, 243, 242, 231,
            181, 215, 203, 166, 140, 157, 155, 133, 131, 133, 177, 133, 146, 147, 139, 144, 181, 150, 154, 155,
            156, 147, 154, 146, 137, 129, 211, 205, 209, 218, 215, 161, 155, 186, 167, 169, 170, 171, 171, 236,
            240, 226, 166, 174, 178, 175, 170, 169, 6, 126, 178, 182, 188, 176, 255, 175, 178, 162, 186, 166,
            176, 183, 187, 189, 187, 10, 74, 68, 72, 92, 74, 89, 67, 67, 87, 73, 72, 80, 66, 77, 75, 26, 80, 251,
            157, 71, 75, 89, 73, 70, 74, 16, 80, 90, 66, 81, 84, 102, 98, 102, 41, 119, 99, 207, 169, 112, 102,
            117, 111, 103, 85, 107, 113, 123, 111, 113, 118, 112, 126, 112, 78, 107, 126, 125, 116, 98, 101,
            109, 90, 24, 15, 13, 27, 78, 82, 76, 65, 66, 42, 19, 39, 19, 11, 8, 28, 40, 20, 12, 24, 10, 22, 19,
            19, 19, 31, 80, 76, 86, 91, 84, 49, 35, 56, 60, 32, 32, 44, 56, 30, 50, 34, 46, 5, 35, 32, 54, 32,
            63, 40, 120, 100, 126, 20, 53, 52, 62, 50, 112, 97, 149, 192, 31, 60, 207, 192, 195, 198, 142, 108,
            52, 227, 199, 207, 201, 98, 16, 135, 240, 102, 30, 194, 204, 220, 158, 244, 201, 209, 223, 210, 144,
            115, 6, 228, 220, 208, 239, 255, 223, 224, 234, 251, 228, 173, 191, 163, 172, 161, 210, 239, 237,
            230, 241, 245, 253, 234, 237, 191, 161, 189, 193, 251, 245, 244, 226, 211, 241, 243, 131, 133, 129,
            157, 135, 128, 130, 193, 194, 178, 149, 128, 136, 147, 141, 145, 131, 219, 197, 217, 210, 223, 172,
            143, 155, 156, 130, 152, 130, 142, 212, 200, 234, 231, 232, 132, 175, 187, 169, 191, 171, 162, 172,
            225, 251, 231, 232, 229, 137, 175, 183, 186, 181, 255, 225, 253, 254, 243, 147, 164, 162, 163, 189,
            187, 77, 127, 71, 70, 66, 107, 69, 76, 79, 70, 84, 68, 84, 7, 25, 5, 105, 84, 77, 75, 93, 90, 106,
            88, 64, 71, 85, 73, 26, 23, 118, 64, 102, 108, 109, 41, 51, 47, 95, 98, 119, 113, 99, 100, 69, 110,
            118, 102, 118, 126, 52, 57, 76, 126, 120, 116, 103, 96, 48, 44, 54, 68, 123, 96, 24, 8, 13, 42, 1,
            1, 24, 2, 23, 17, 54, 4, 20, 19, 13, 6, 31, 8, 88, 68, 94, 83, 92, 62, 27, 1, 19, 29, 19, 87, 73, 85,
            3, 37, 62, 40, 34, 38, 40, 109, 45, 49, 41, 38, 47, 41, 37, 41, 122, 56, 45, 43, 40, 58, 124, 58, 55,
            60, 61, 52, 34, 37, 45, 123, 227, 197, 222, 200, 194, 198, 200, 141, 205, 209, 201, 198, 207, 201,
            197, 201, 154, 216, 205, 203, 200, 218, 156, 222, 221, 221, 196, 222, 195, 197, 154, 252, 228, 253,
            233, 229, 231, 235, 172, 226, 240, 234, 231, 232, 232, 230, 232, 165, 249, 242, 234, 250, 242, 250,
            178, 212, 252, 240, 255, 252, 230, 251, 241, 225, 143, 203, 135, 155, 135, 136, 133, 131, 131, 143,
            192, 130, 137, 137, 144, 138, 143, 137, 214, 176, 144, 137, 157, 145, 155, 151, 208, 158, 132, 158,
            147, 156, 164, 170, 164, 233, 184, 170, 190, 185, 167, 187, 238, 142, 180, 174, 163, 172, 180, 186,
            180, 249, 189, 170, 174, 171, 183, 160, 240, 181, 185, 247, 186, 186, 94, 11, 69, 72, 90, 76, 68, 13,
            86, 75, 69, 1, 69, 70, 72, 70, 79, 87, 89, 77, 87, 80, 82, 29, 85, 86, 95, 92, 83, 67, 70, 76, 36,
            43, 90, 108, 103, 98, 124, 98, 112, 119, 32, 117, 110, 98, 36, 65, 66, 93, 54, 74, 113, 106, 110,
            126, 119, 84, 117, 126, 123, 114, 96, 103, 19, 40, 7, 7, 26, 0, 25, 31, 17, 67, 93, 65, 74, 71, 49,
            11, 19, 15, 43, 26, 31, 19, 25, 93, 79, 83, 92, 81, 38, 24, 24, 12, 45, 36, 38, 31, 43, 61, 63, 36,
            45, 45, 96, 124, 102, 125, 23, 49, 53, 56, 51, 9, 44, 48, 58, 52, 62, 54, 124, 113, 24, 54, 57, 48,
            138, 150, 136, 133, 142, 227, 195, 206, 195, 215, 201, 206, 200, 135, 153, 133, 150, 155, 255, 220,
            209, 210, 217, 201, 192, 202, 144, 140, 150, 155, 148, 254, 239, 242, 168, 180, 174, 217, 229, 255,
            234, 230, 229, 237, 234, 238, 234, 224, 244, 187, 249, 240, 246, 246, 243, 243, 178, 242, 229, 250,
            253, 248, 186, 212, 131, 131, 129, 134, 128, 207, 129, 152, 141, 135, 143, 143, 198, 151, 141, 150,
            142, 158, 145, 141, 61, 91, 220, 141, 155, 135, 51, 85, 53, 83, 212, 154, 166, 167, 169, 233, 253,
            45, 76, 94, 247, 243, 240, 241, 232, 145, 173, 183, 178, 190, 189, 181, 178, 182, 178, 184, 188, 243,
            177, 184, 190, 190, 187, 187, 10, 76, 77, 70, 67, 74, 88, 95, 75, 66, 14, 96, 79, 79, 77, 74, 84, 27,
            72, 80, 80, 75, 93, 16, 83, 95, 81, 17, 70, 66, 65, 65, 126, 126, 125, 39, 79, 102, 100, 100, 109,
            109, 32, 115, 103, 109, 101, 105, 118, 122, 56, 124, 119, 63, 115, 113, 119, 51, 96, 120, 120, 99,
            117, 56, 11, 7, 9, 8, 64, 46, 5, 5, 11, 12, 14, 65, 20, 6, 14, 4, 90, 9, 17, 10, 10, 26, 191, 217,
            177, 215, 80, 24, 2, 4, 17, 27, 57, 136, 236, 105, 37, 46, 34, 62, 49, 34, 110, 0, 47, 47, 45, 42,
            52, 123, 42, 56, 52, 62, 40, 125, 57, 60, 35, 58, 51, 35, 32, 52, 220, 202, 220, 137, 218, 206, 197,
            141, 208, 202, 211, 213, 195, 100, 0, 211, 121, 31, 204, 151, 255, 214, 212, 212, 221, 221, 144, 208,
            195, 220, 223, 218, 170, 228, 230, 169, 251, 227, 231, 226, 240, 226, 234, 224, 232, 167, 241, 233,
            241, 244, 232, 236, 241, 243, 249, 241, 254, 242, 190, 208, 255, 255, 253, 250, 132, 203, 137, 156,
            133, 128, 152, 205, 141, 149, 129, 149, 198, 148, 141, 150, 57, 95, 147, 146, 61, 91, 149, 142, 155,
            48, 84, 223, 186, 218, 132, 148, 166, 170, 166, 233, 189, 174, 167, 172, 176, 172, 169, 165, 163,
            169, 228, 181, 179, 175, 27, 125, 29, 123, 252, 178, 190, 191, 177, 241, 163, 187, 191, 186, 71, 66,
            92, 93, 65, 69, 77, 13, 82, 74, 69, 79, 67, 74, 84, 76, 249, 159, 24, 83, 95, 31, 76, 82, 65, 90, 68,
            88, 95, 65, 93, 70, 99, 106, 38, 91, 97, 120, 73, 105, 101, 102, 89, 48, 38, 58, 36
        };
        // The mask depends on each byte's absolute index, so the loop must unmask the whole array
        // in place before any slice is read. Decoding a slice on its own would need its starting
        // index to recover the mask.
        for (int position = 0; position < encodedData.Length; position++)
        {
            // XOR is its own inverse, so applying index ^ 170 a second time restores the original
            // byte. The cast keeps only the low 8 bits, so only index mod 256 matters: a stored
            // byte x at index 1 becomes x ^ 171, and at index 257 it becomes x ^ 171 again.
            encodedData[position] = (byte)(encodedData[position] ^ position ^ 170);
        }
    }

    /// <summary>
    /// Converts a byte range of the already unmasked array to text and records it in the given
    /// slot. Both offset and length count bytes, not characters. GetString throws
    /// ArgumentOutOfRangeException when either value is negative or the range runs past the end of
    /// the array.
    /// </summary>
    private static string Decode(int slot, int offset, int length)
    {
        // A length of zero gives an empty string rather than null, which is what lets slot 38 be
        // cached like any other slot.
        string value = Encoding.UTF8.GetString(encodedData, offset, length);
        // Writing the result back is what lets later calls for this slot skip conversion, since
        // the caller's ?? only tests for null.
        decodedCache[slot] = value;
        return value;
    }
}
