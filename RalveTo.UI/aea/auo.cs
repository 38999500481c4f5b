/*
 * Serves 364 strings out of one shared UTF-8 byte buffer, decoding each on first request and
 * caching the result. Each accessor reads its own slot in the string array fho. When that slot is
 * still null, the accessor calls fhp with the slot index, a byte offset and a byte length into
 * fhn. fhp decodes that slice, stores the string in the slot and returns it, so later calls return
 * the cached string without decoding again. The slices sit back to back, each offset being the
 * previous offset plus the previous length, and the last one ends at byte 11353. Both static
 * arrays have to be assigned before the first accessor call.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

#nullable enable
namespace aea;

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal partial class auo
{
	/// <summary>
	/// Source bytes for every string, read only through fhp. It must hold at least 11353 bytes,
	/// because the last slice starts at 11244 and is 109 bytes long. A shorter array makes the
	/// accessors for the last slices throw ArgumentOutOfRangeException from GetString. If it is
	/// still null, the first accessor whose slot is empty throws from GetString.
	/// </summary>
	internal static byte[]? fhn;

	/// <summary>
	/// Cache of decoded strings, one slot per accessor, indexed 0 to 363, so it needs at least 364
	/// elements. A null slot means "not decoded yet". Every accessor indexes this array before
	/// checking anything, so a null array throws NullReferenceException even when fhn is ready.
	/// </summary>
	internal static string[]? fho;

	/// <summary>
	/// On the first call slot 0 is null, so the ?? falls through to fhp, which decodes bytes 0
	/// through 113 and caches them. The second call finds the cached string in slot 0 and returns
	/// it directly, without touching fhn.
	/// </summary>
	public static string A()
	{
		return fho[0] ?? fhp(0, 0, 114);
	}

	/// <summary>
	/// The offset 114 equals the previous offset 0 plus its length 114, so this slice starts
	/// exactly where the first one ends. Every later accessor follows the same offset rule, which
	/// keeps the slices from overlapping or leaving gaps.
	/// </summary>
	public static string a()
	{
		return fho[1] ?? fhp(1, 114, 74);
	}

	/// <summary>
	/// Worked example of the chain: 114 + 74 = 188, so this two-byte slice covers bytes 188 and
	/// 189. The next accessor starts at 190.
	/// </summary>
	public static string B()
	{
		return fho[2] ?? fhp(2, 188, 2);
	}

	public static string b()
	{
		return fho[3] ?? fhp(3, 190, 2);
	}

	/// <summary>
	/// The length is counted in bytes, not characters. A slice holding multi-byte UTF-8 sequences
	/// decodes to fewer than 5 chars, and a slice that cut a sequence in half would decode that
	/// fragment to replacement characters.
	/// </summary>
	public static string C()
	{
		return fho[4] ?? fhp(4, 192, 5);
	}

	public static string c()
	{
		return fho[5] ?? fhp(5, 197, 6);
	}

	/// <summary>
	/// A one-byte slice decodes to a single character only if that byte is below 0x80. A lone lead
	/// or continuation byte would become a replacement character.
	/// </summary>
	public static string D()
	{
		return fho[6] ?? fhp(6, 203, 1);
	}

	public static string d()
	{
		return fho[7] ?? fhp(7, 204, 4);
	}

	public static string E()
	{
		return fho[8] ?? fhp(8, 208, 4);
	}

	public static string e()
	{
		return fho[9] ?? fhp(9, 212, 5);
	}

	public static string F()
	{
		return fho[10] ?? fhp(10, 217, 8);
	}

	public static string f()
	{
		return fho[11] ?? fhp(11, 225, 4);
	}

	public static string G()
	{
		return fho[12] ?? fhp(12, 229, 5);
	}

	public static string g()
	{
		return fho[13] ?? fhp(13, 234, 2);
	}

	public static string H()
	{
		return fho[14] ?? fhp(14, 236, 3);
	}

	public static string h()
	{
		// Slot 15 and offset 239 follow the chain: 234 + 2 = 236 for the slot before, and 236 + 3
		// = 239 here. If a maintainer changes one length, every later offset has to shift by the
		// same amount, or the later strings would start mid-sequence.
		return fho[15] ?? fhp(15, 239, 17);
	}

	public static string I()
	{
		return fho[16] ?? fhp(16, 256, 3);
	}

	public static string i()
	{
		return fho[17] ?? fhp(17, 259, 7);
	}

	public static string J()
	{
		return fho[18] ?? fhp(18, 266, 11);
	}

	public static string j()
	{
		return fho[19] ?? fhp(19, 277, 11);
	}

	public static string K()
	{
		return fho[20] ?? fhp(20, 288, 4);
	}

	public static string k()
	{
		return fho[21] ?? fhp(21, 292, 6);
	}

	public static string L()
	{
		return fho[22] ?? fhp(22, 298, 1);
	}

	public static string l()
	{
		return fho[23] ?? fhp(23, 299, 4);
	}

	public static string M()
	{
		// Decodes 118 bytes starting at 303, ending before 421, which is where the next accessor
		// begins. The slice is decoded once, and repeated calls only pay for the array read and
		// the null check.
		return fho[24] ?? fhp(24, 303, 118);
	}

	public static string m()
	{
		return fho[25] ?? fhp(25, 421, 101);
	}

	public static string N()
	{
		return fho[26] ?? fhp(26, 522, 22);
	}

	public static string n()
	{
		return fho[27] ?? fhp(27, 544, 20);
	}

	public static string O()
	{
		return fho[28] ?? fhp(28, 564, 9);
	}

	public static string o()
	{
		return fho[29] ?? fhp(29, 573, 4);
	}

	public static string P()
	{
		return fho[30] ?? fhp(30, 577, 11);
	}

	public static string p()
	{
		return fho[31] ?? fhp(31, 588, 17);
	}

	public static string Q()
	{
		return fho[32] ?? fhp(32, 605, 14);
	}

	public static string q()
	{
		return fho[33] ?? fhp(33, 619, 22);
	}

	public static string R()
	{
		return fho[34] ?? fhp(34, 641, 12);
	}

	public static string r()
	{
		return fho[35] ?? fhp(35, 653, 11);
	}

	public static string S()
	{
		return fho[36] ?? fhp(36, 664, 23);
	}

	public static string s()
	{
		// Slot index and method position advance together, two methods per letter pair. Slot 37 is
		// the thirty-eighth accessor, which keeps each method tied to exactly one cache slot and
		// one slice.
		return fho[37] ?? fhp(37, 687, 49);
	}

	public static string T()
	{
		return fho[38] ?? fhp(38, 736, 57);
	}

	public static string t()
	{
		return fho[39] ?? fhp(39, 793, 96);
	}

	public static string U()
	{
		return fho[40] ?? fhp(40, 889, 59);
	}

	public static string u()
	{
		// A 198-byte slice, from 948 up to 1146. Once it is cached, the string object is shared by
		// every caller, because the same reference comes back from slot 41.
		return fho[41] ?? fhp(41, 948, 198);
	}

	public static string V()
	{
		return fho[42] ?? fhp(42, 1146, 8);
	}

	public static string v()
	{
		return fho[43] ?? fhp(43, 1154, 4);
	}

	public static string W()
	{
		return fho[44] ?? fhp(44, 1158, 3);
	}

	public static string w()
	{
		return fho[45] ?? fhp(45, 1161, 8);
	}

	public static string X()
	{
		return fho[46] ?? fhp(46, 1169, 9);
	}

	public static string x()
	{
		return fho[47] ?? fhp(47, 1178, 5);
	}

	public static string Y()
	{
		return fho[48] ?? fhp(48, 1183, 9);
	}

	public static string y()
	{
		return fho[49] ?? fhp(49, 1192, 13);
	}

	public static string Z()
	{
		return fho[50] ?? fhp(50, 1205, 14);
	}

	public static string z()
	{
		return fho[51] ?? fhp(51, 1219, 13);
	}

	public static string aA()
	{
		return fho[52] ?? fhp(52, 1232, 13);
	}

	public static string aa()
	{
		return fho[53] ?? fhp(53, 1245, 10);
	}

	public static string aB()
	{
		return fho[54] ?? fhp(54, 1255, 11);
	}

	public static string ab()
	{
		return fho[55] ?? fhp(55, 1266, 13);
	}

	public static string aC()
	{
		return fho[56] ?? fhp(56, 1279, 12);
	}

	public static string ac()
	{
		return fho[57] ?? fhp(57, 1291, 12);
	}

	public static string aD()
	{
		return fho[58] ?? fhp(58, 1303, 12);
	}

	public static string ad()
	{
		return fho[59] ?? fhp(59, 1315, 13);
	}

	public static string aE()
	{
		return fho[60] ?? fhp(60, 1328, 10);
	}

	public static string ae()
	{
		return fho[61] ?? fhp(61, 1338, 13);
	}

	public static string aF()
	{
		return fho[62] ?? fhp(62, 1351, 10);
	}

	public static string af()
	{
		return fho[63] ?? fhp(63, 1361, 12);
	}

	public static string aG()
	{
		return fho[64] ?? fhp(64, 1373, 10);
	}

	public static string ag()
	{
		// A one-byte slice at 1383. The next accessor begins at 1384, matching 1383 + 1.
		return fho[65] ?? fhp(65, 1383, 1);
	}

	public static string aH()
	{
		return fho[66] ?? fhp(66, 1384, 61);
	}

	public static string ah()
	{
		return fho[67] ?? fhp(67, 1445, 32);
	}

	public static string aI()
	{
		return fho[68] ?? fhp(68, 1477, 72);
	}

	public static string ai()
	{
		return fho[69] ?? fhp(69, 1549, 93);
	}

	public static string aJ()
	{
		return fho[70] ?? fhp(70, 1642, 75);
	}

	public static string aj()
	{
		return fho[71] ?? fhp(71, 1717, 5);
	}

	public static string aK()
	{
		return fho[72] ?? fhp(72, 1722, 95);
	}

	public static string ak()
	{
		return fho[73] ?? fhp(73, 1817, 44);
	}

	public static string aL()
	{
		return fho[74] ?? fhp(74, 1861, 1);
	}

	public static string al()
	{
		return fho[75] ?? fhp(75, 1862, 4);
	}

	public static string aM()
	{
		return fho[76] ?? fhp(76, 1866, 4);
	}

	public static string am()
	{
		return fho[77] ?? fhp(77, 1870, 52);
	}

	public static string aN()
	{
		return fho[78] ?? fhp(78, 1922, 97);
	}

	public static string an()
	{
		return fho[79] ?? fhp(79, 2019, 43);
	}

	public static string aO()
	{
		return fho[80] ?? fhp(80, 2062, 32);
	}

	public static string ao()
	{
		return fho[81] ?? fhp(81, 2094, 43);
	}

	public static string aP()
	{
		return fho[82] ?? fhp(82, 2137, 39);
	}

	public static string ap()
	{
		return fho[83] ?? fhp(83, 2176, 7);
	}

	public static string aQ()
	{
		return fho[84] ?? fhp(84, 2183, 10);
	}

	public static string aq()
	{
		return fho[85] ?? fhp(85, 2193, 9);
	}

	public static string aR()
	{
		return fho[86] ?? fhp(86, 2202, 11);
	}

	public static string ar()
	{
		return fho[87] ?? fhp(87, 2213, 8);
	}

	public static string aS()
	{
		return fho[88] ?? fhp(88, 2221, 17);
	}

	public static string @as()
	{
		return fho[89] ?? fhp(89, 2238, 16);
	}

	public static string aT()
	{
		return fho[90] ?? fhp(90, 2254, 11);
	}

	public static string at()
	{
		return fho[91] ?? fhp(91, 2265, 25);
	}

	public static string aU()
	{
		return fho[92] ?? fhp(92, 2290, 19);
	}

	public static string au()
	{
		return fho[93] ?? fhp(93, 2309, 78);
	}

	public static string aV()
	{
		return fho[94] ?? fhp(94, 2387, 70);
	}

	public static string av()
	{
		return fho[95] ?? fhp(95, 2457, 6);
	}

	public static string aW()
	{
		return fho[96] ?? fhp(96, 2463, 16);
	}

	public static string aw()
	{
		return fho[97] ?? fhp(97, 2479, 4);
	}

	public static string aX()
	{
		return fho[98] ?? fhp(98, 2483, 3);
	}

	public static string ax()
	{
		return fho[99] ?? fhp(99, 2486, 15);
	}

	public static string aY()
	{
		return fho[100] ?? fhp(100, 2501, 6);
	}

	public static string ay()
	{
		return fho[101] ?? fhp(101, 2507, 22);
	}

	public static string aZ()
	{
		return fho[102] ?? fhp(102, 2529, 19);
	}

	public static string az()
	{
		return fho[103] ?? fhp(103, 2548, 15);
	}

	public static string BA()
	{
		return fho[104] ?? fhp(104, 2563, 9);
	}

	public static string Ba()
	{
		return fho[105] ?? fhp(105, 2572, 26);
	}

	public static string BB()
	{
		return fho[106] ?? fhp(106, 2598, 22);
	}

	public static string Bb()
	{
		return fho[107] ?? fhp(107, 2620, 30);
	}

	public static string BC()
	{
		return fho[108] ?? fhp(108, 2650, 25);
	}

	public static string Bc()
	{
		return fho[109] ?? fhp(109, 2675, 32);
	}

	public static string BD()
	{
		return fho[110] ?? fhp(110, 2707, 26);
	}

	public static string Bd()
	{
		// One of the longest slices, 174 bytes from 2733 to 2907. The string is built only if this
		// accessor is ever called, so unused slices cost nothing beyond the bytes held in fhn.
		return fho[111] ?? fhp(111, 2733, 174);
	}

	public static string BE()
	{
		return fho[112] ?? fhp(112, 2907, 145);
	}

	public static string Be()
	{
		return fho[113] ?? fhp(113, 3052, 22);
	}

	public static string BF()
	{
		return fho[114] ?? fhp(114, 3074, 11);
	}

	public static string Bf()
	{
		return fho[115] ?? fhp(115, 3085, 4);
	}

	public static string BG()
	{
		return fho[116] ?? fhp(116, 3089, 4);
	}

	public static string Bg()
	{
		return fho[117] ?? fhp(117, 3093, 10);
	}

	public static string BH()
	{
		return fho[118] ?? fhp(118, 3103, 8);
	}

	public static string Bh()
	{
		return fho[119] ?? fhp(119, 3111, 9);
	}

	public static string BI()
	{
		return fho[120] ?? fhp(120, 3120, 14);
	}

	public static string Bi()
	{
		return fho[121] ?? fhp(121, 3134, 11);
	}

	public static string BJ()
	{
		return fho[122] ?? fhp(122, 3145, 11);
	}

	public static string Bj()
	{
		return fho[123] ?? fhp(123, 3156, 19);
	}

	public static string BK()
	{
		return fho[124] ?? fhp(124, 3175, 17);
	}

	public static string Bk()
	{
		return fho[125] ?? fhp(125, 3192, 15);
	}

	public static string BL()
	{
		return fho[126] ?? fhp(126, 3207, 16);
	}

	public static string Bl()
	{
		return fho[127] ?? fhp(127, 3223, 5);
	}

	public static string BM()
	{
		return fho[128] ?? fhp(128, 3228, 5);
	}

	public static string Bm()
	{
		return fho[129] ?? fhp(129, 3233, 18);
	}

	public static string BN()
	{
		return fho[130] ?? fhp(130, 3251, 16);
	}

	public static string Bn()
	{
		return fho[131] ?? fhp(131, 3267, 31);
	}

	public static string BO()
	{
		return fho[132] ?? fhp(132, 3298, 34);
	}

	public static string Bo()
	{
		return fho[133] ?? fhp(133, 3332, 32);
	}

	public static string BP()
	{
		return fho[134] ?? fhp(134, 3364, 35);
	}

	public static string Bp()
	{
		return fho[135] ?? fhp(135, 3399, 146);
	}

	public static string BQ()
	{
		return fho[136] ?? fhp(136, 3545, 139);
	}

	public static string Bq()
	{
		return fho[137] ?? fhp(137, 3684, 18);
	}

	public static string BR()
	{
		return fho[138] ?? fhp(138, 3702, 17);
	}

	public static string Br()
	{
		return fho[139] ?? fhp(139, 3719, 21);
	}

	public static string BS()
	{
		return fho[140] ?? fhp(140, 3740, 23);
	}

	public static string Bs()
	{
		return fho[141] ?? fhp(141, 3763, 36);
	}

	public static string BT()
	{
		return fho[142] ?? fhp(142, 3799, 33);
	}

	public static string Bt()
	{
		return fho[143] ?? fhp(143, 3832, 32);
	}

	public static string BU()
	{
		return fho[144] ?? fhp(144, 3864, 35);
	}

	public static string Bu()
	{
		return fho[145] ?? fhp(145, 3899, 148);
	}

	public static string BV()
	{
		return fho[146] ?? fhp(146, 4047, 141);
	}

	public static string Bv()
	{
		return fho[147] ?? fhp(147, 4188, 6);
	}

	public static string BW()
	{
		return fho[148] ?? fhp(148, 4194, 5);
	}

	public static string Bw()
	{
		return fho[149] ?? fhp(149, 4199, 5);
	}

	public static string BX()
	{
		return fho[150] ?? fhp(150, 4204, 10);
	}

	public static string Bx()
	{
		return fho[151] ?? fhp(151, 4214, 14);
	}

	public static string BY()
	{
		return fho[152] ?? fhp(152, 4228, 72);
	}

	public static string By()
	{
		return fho[153] ?? fhp(153, 4300, 64);
	}

	public static string BZ()
	{
		return fho[154] ?? fhp(154, 4364, 5);
	}

	public static string Bz()
	{
		return fho[155] ?? fhp(155, 4369, 2);
	}

	public static string bA()
	{
		return fho[156] ?? fhp(156, 4371, 15);
	}

	public static string ba()
	{
		// The length is 0, so GetString returns an empty string. fhp stores it, and because an
		// empty string is not null, later calls return it from the cache without decoding again.
		return fho[157] ?? fhp(157, 4386, 0);
	}

	public static string bB()
	{
		// Shares offset 4386 with the previous accessor, because that one's length of 0 consumed
		// no bytes. The two slices still do not overlap, since the earlier slice is empty.
		return fho[158] ?? fhp(158, 4386, 36);
	}

	public static string bb()
	{
		return fho[159] ?? fhp(159, 4422, 39);
	}

	public static string bC()
	{
		return fho[160] ?? fhp(160, 4461, 64);
	}

	public static string bc()
	{
		return fho[161] ?? fhp(161, 4525, 59);
	}

	public static string bD()
	{
		return fho[162] ?? fhp(162, 4584, 38);
	}

	public static string bd()
	{
		return fho[163] ?? fhp(163, 4622, 33);
	}

	public static string bE()
	{
		return fho[164] ?? fhp(164, 4655, 77);
	}

	public static string be()
	{
		return fho[165] ?? fhp(165, 4732, 63);
	}

	public static string bF()
	{
		return fho[166] ?? fhp(166, 4795, 64);
	}

	public static string bf()
	{
		return fho[167] ?? fhp(167, 4859, 62);
	}

	public static string bG()
	{
		return fho[168] ?? fhp(168, 4921, 106);
	}

	public static string bg()
	{
		return fho[169] ?? fhp(169, 5027, 86);
	}

	public static string bH()
	{
		return fho[170] ?? fhp(170, 5113, 19);
	}

	public static string bh()
	{
		return fho[171] ?? fhp(171, 5132, 15);
	}

	public static string bI()
	{
		return fho[172] ?? fhp(172, 5147, 14);
	}

	public static string bi()
	{
		return fho[173] ?? fhp(173, 5161, 15);
	}

	public static string bJ()
	{
		return fho[174] ?? fhp(174, 5176, 19);
	}

	public static string bj()
	{
		return fho[175] ?? fhp(175, 5195, 20);
	}

	public static string bK()
	{
		return fho[176] ?? fhp(176, 5215, 21);
	}

	public static string bk()
	{
		return fho[177] ?? fhp(177, 5236, 18);
	}

	public static string bL()
	{
		return fho[178] ?? fhp(178, 5254, 22);
	}

	public static string bl()
	{
		return fho[179] ?? fhp(179, 5276, 14);
	}

	public static string bM()
	{
		return fho[180] ?? fhp(180, 5290, 23);
	}

	public static string bm()
	{
		return fho[181] ?? fhp(181, 5313, 21);
	}

	public static string bN()
	{
		return fho[182] ?? fhp(182, 5334, 16);
	}

	public static string bn()
	{
		return fho[183] ?? fhp(183, 5350, 8);
	}

	public static string bO()
	{
		return fho[184] ?? fhp(184, 5358, 13);
	}

	public static string bo()
	{
		return fho[185] ?? fhp(185, 5371, 12);
	}

	public static string bP()
	{
		return fho[186] ?? fhp(186, 5383, 18);
	}

	public static string bp()
	{
		return fho[187] ?? fhp(187, 5401, 15);
	}

	public static string bQ()
	{
		return fho[188] ?? fhp(188, 5416, 13);
	}

	public static string bq()
	{
		return fho[189] ?? fhp(189, 5429, 20);
	}

	public static string bR()
	{
		return fho[190] ?? fhp(190, 5449, 13);
	}

	public static string br()
	{
		return fho[191] ?? fhp(191, 5462, 11);
	}

	public static string bS()
	{
		return fho[192] ?? fhp(192, 5473, 17);
	}

	public static string bs()
	{
		return fho[193] ?? fhp(193, 5490, 16);
	}

	public static string bT()
	{
		// A two-byte slice, 5506 to 5508. Like every accessor, it calls fhp only while slot 194 is
		// still null.
		return fho[194] ?? fhp(194, 5506, 2);
	}

	public static string bt()
	{
		return fho[195] ?? fhp(195, 5508, 8);
	}

	public static string bU()
	{
		return fho[196] ?? fhp(196, 5516, 7);
	}

	public static string bu()
	{
		return fho[197] ?? fhp(197, 5523, 8);
	}

	public static string bV()
	{
		return fho[198] ?? fhp(198, 5531, 6);
	}

	public static string bv()
	{
		return fho[199] ?? fhp(199, 5537, 12);
	}

	public static string bW()
	{
		return fho[200] ?? fhp(200, 5549, 11);
	}

	public static string bw()
	{
		return fho[201] ?? fhp(201, 5560, 12);
	}

	public static string bX()
	{
		return fho[202] ?? fhp(202, 5572, 9);
	}

	public static string bx()
	{
		return fho[203] ?? fhp(203, 5581, 10);
	}

	public static string bY()
	{
		return fho[204] ?? fhp(204, 5591, 14);
	}

	public static string by()
	{
		return fho[205] ?? fhp(205, 5605, 15);
	}

	public static string bZ()
	{
		return fho[206] ?? fhp(206, 5620, 16);
	}

	public static string bz()
	{
		return fho[207] ?? fhp(207, 5636, 13);
	}

	public static string CA()
	{
		return fho[208] ?? fhp(208, 5649, 17);
	}

	public static string Ca()
	{
		return fho[209] ?? fhp(209, 5666, 9);
	}

	public static string CB()
	{
		return fho[210] ?? fhp(210, 5675, 18);
	}

	public static string Cb()
	{
		return fho[211] ?? fhp(211, 5693, 16);
	}

	public static string CC()
	{
		return fho[212] ?? fhp(212, 5709, 5);
	}

	public static string Cc()
	{
		return fho[213] ?? fhp(213, 5714, 6);
	}

	public static string CD()
	{
		return fho[214] ?? fhp(214, 5720, 9);
	}

	public static string Cd()
	{
		return fho[215] ?? fhp(215, 5729, 8);
	}

	public static string CE()
	{
		return fho[216] ?? fhp(216, 5737, 8);
	}

	public static string Ce()
	{
		return fho[217] ?? fhp(217, 5745, 7);
	}

	public static string CF()
	{
		return fho[218] ?? fhp(218, 5752, 13);
	}

	public static string Cf()
	{
		return fho[219] ?? fhp(219, 5765, 58);
	}

	public static string CG()
	{
		return fho[220] ?? fhp(220, 5823, 74);
	}

	public static string Cg()
	{
		return fho[221] ?? fhp(221, 5897, 18);
	}

	public static string CH()
	{
		return fho[222] ?? fhp(222, 5915, 45);
	}

	public static string Ch()
	{
		return fho[223] ?? fhp(223, 5960, 40);
	}

	public static string CI()
	{
		return fho[224] ?? fhp(224, 6000, 39);
	}

	public static string Ci()
	{
		return fho[225] ?? fhp(225, 6039, 25);
	}

	public static string CJ()
	{
		return fho[226] ?? fhp(226, 6064, 42);
	}

	public static string Cj()
	{
		return fho[227] ?? fhp(227, 6106, 26);
	}

	public static string CK()
	{
		return fho[228] ?? fhp(228, 6132, 37);
	}

	public static string Ck()
	{
		return fho[229] ?? fhp(229, 6169, 31);
	}

	public static string CL()
	{
		return fho[230] ?? fhp(230, 6200, 38);
	}

	public static string Cl()
	{
		return fho[231] ?? fhp(231, 6238, 51);
	}

	public static string CM()
	{
		return fho[232] ?? fhp(232, 6289, 14);
	}

	public static string Cm()
	{
		return fho[233] ?? fhp(233, 6303, 9);
	}

	public static string CN()
	{
		return fho[234] ?? fhp(234, 6312, 17);
	}

	public static string Cn()
	{
		return fho[235] ?? fhp(235, 6329, 13);
	}

	public static string CO()
	{
		return fho[236] ?? fhp(236, 6342, 16);
	}

	public static string Co()
	{
		return fho[237] ?? fhp(237, 6358, 15);
	}

	public static string CP()
	{
		return fho[238] ?? fhp(238, 6373, 9);
	}

	public static string Cp()
	{
		return fho[239] ?? fhp(239, 6382, 9);
	}

	public static string CQ()
	{
		return fho[240] ?? fhp(240, 6391, 12);
	}

	public static string Cq()
	{
		return fho[241] ?? fhp(241, 6403, 9);
	}

	public static string CR()
	{
		return fho[242] ?? fhp(242, 6412, 10);
	}

	public static string Cr()
	{
		return fho[243] ?? fhp(243, 6422, 10);
	}

	public static string CS()
	{
		return fho[244] ?? fhp(244, 6432, 14);
	}

	public static string Cs()
	{
		return fho[245] ?? fhp(245, 6446, 15);
	}

	public static string CT()
	{
		return fho[246] ?? fhp(246, 6461, 15);
	}

	public static string Ct()
	{
		return fho[247] ?? fhp(247, 6476, 15);
	}

	public static string CU()
	{
		return fho[248] ?? fhp(248, 6491, 11);
	}

	public static string Cu()
	{
		return fho[249] ?? fhp(249, 6502, 13);
	}

	public static string CV()
	{
		return fho[250] ?? fhp(250, 6515, 13);
	}

	public static string Cv()
	{
		return fho[251] ?? fhp(251, 6528, 10);
	}

	public static string CW()
	{
		return fho[252] ?? fhp(252, 6538, 15);
	}

	public static string Cw()
	{
		return fho[253] ?? fhp(253, 6553, 11);
	}

	public static string CX()
	{
		return fho[254] ?? fhp(254, 6564, 13);
	}

	public static string Cx()
	{
		return fho[255] ?? fhp(255, 6577, 10);
	}

	public static string CY()
	{
		return fho[256] ?? fhp(256, 6587, 12);
	}

	public static string Cy()
	{
		return fho[257] ?? fhp(257, 6599, 11);
	}

	public static string CZ()
	{
		// A 111-byte slice from 6610, ending at 6721, which is where the next accessor starts.
		return fho[258] ?? fhp(258, 6610, 111);
	}

	public static string Cz()
	{
		return fho[259] ?? fhp(259, 6721, 75);
	}

	public static string cA()
	{
		return fho[260] ?? fhp(260, 6796, 45);
	}

	public static string ca()
	{
		return fho[261] ?? fhp(261, 6841, 73);
	}

	public static string cB()
	{
		return fho[262] ?? fhp(262, 6914, 83);
	}

	public static string cb()
	{
		return fho[263] ?? fhp(263, 6997, 68);
	}

	public static string cC()
	{
		return fho[264] ?? fhp(264, 7065, 60);
	}

	public static string cc()
	{
		return fho[265] ?? fhp(265, 7125, 88);
	}

	public static string cD()
	{
		return fho[266] ?? fhp(266, 7213, 81);
	}

	public static string cd()
	{
		return fho[267] ?? fhp(267, 7294, 57);
	}

	public static string cE()
	{
		return fho[268] ?? fhp(268, 7351, 41);
	}

	public static string ce()
	{
		return fho[269] ?? fhp(269, 7392, 87);
	}

	public static string cF()
	{
		return fho[270] ?? fhp(270, 7479, 53);
	}

	public static string cf()
	{
		return fho[271] ?? fhp(271, 7532, 60);
	}

	public static string cG()
	{
		return fho[272] ?? fhp(272, 7592, 64);
	}

	public static string cg()
	{
		return fho[273] ?? fhp(273, 7656, 63);
	}

	public static string cH()
	{
		// A one-byte slice at 7719. The following accessor starts at 7720.
		return fho[274] ?? fhp(274, 7719, 1);
	}

	public static string ch()
	{
		return fho[275] ?? fhp(275, 7720, 58);
	}

	public static string cI()
	{
		return fho[276] ?? fhp(276, 7778, 42);
	}

	public static string ci()
	{
		return fho[277] ?? fhp(277, 7820, 42);
	}

	public static string cJ()
	{
		return fho[278] ?? fhp(278, 7862, 31);
	}

	public static string cj()
	{
		return fho[279] ?? fhp(279, 7893, 28);
	}

	public static string cK()
	{
		return fho[280] ?? fhp(280, 7921, 90);
	}

	public static string ck()
	{
		return fho[281] ?? fhp(281, 8011, 101);
	}

	public static string cL()
	{
		return fho[282] ?? fhp(282, 8112, 8);
	}

	public static string cl()
	{
		return fho[283] ?? fhp(283, 8120, 30);
	}

	public static string cM()
	{
		return fho[284] ?? fhp(284, 8150, 33);
	}

	public static string cm()
	{
		return fho[285] ?? fhp(285, 8183, 60);
	}

	public static string cN()
	{
		return fho[286] ?? fhp(286, 8243, 59);
	}

	public static string cn()
	{
		return fho[287] ?? fhp(287, 8302, 29);
	}

	public static string cO()
	{
		return fho[288] ?? fhp(288, 8331, 26);
	}

	public static string co()
	{
		return fho[289] ?? fhp(289, 8357, 58);
	}

	public static string cP()
	{
		return fho[290] ?? fhp(290, 8415, 43);
	}

	public static string cp()
	{
		return fho[291] ?? fhp(291, 8458, 42);
	}

	public static string cQ()
	{
		return fho[292] ?? fhp(292, 8500, 41);
	}

	public static string cq()
	{
		return fho[293] ?? fhp(293, 8541, 35);
	}

	public static string cR()
	{
		return fho[294] ?? fhp(294, 8576, 31);
	}

	public static string cr()
	{
		return fho[295] ?? fhp(295, 8607, 20);
	}

	public static string cS()
	{
		return fho[296] ?? fhp(296, 8627, 16);
	}

	public static string cs()
	{
		return fho[297] ?? fhp(297, 8643, 9);
	}

	public static string cT()
	{
		return fho[298] ?? fhp(298, 8652, 10);
	}

	public static string ct()
	{
		return fho[299] ?? fhp(299, 8662, 14);
	}

	public static string cU()
	{
		return fho[300] ?? fhp(300, 8676, 14);
	}

	public static string cu()
	{
		return fho[301] ?? fhp(301, 8690, 77);
	}

	public static string cV()
	{
		return fho[302] ?? fhp(302, 8767, 85);
	}

	public static string cv()
	{
		return fho[303] ?? fhp(303, 8852, 25);
	}

	public static string cW()
	{
		return fho[304] ?? fhp(304, 8877, 23);
	}

	public static string cw()
	{
		return fho[305] ?? fhp(305, 8900, 34);
	}

	public static string cX()
	{
		return fho[306] ?? fhp(306, 8934, 28);
	}

	public static string cx()
	{
		// A 201-byte slice from 8962 to 9163. Only the accessor below it, at 203 bytes, is longer.
		return fho[307] ?? fhp(307, 8962, 201);
	}

	public static string cY()
	{
		return fho[308] ?? fhp(308, 9163, 176);
	}

	public static string cy()
	{
		return fho[309] ?? fhp(309, 9339, 34);
	}

	public static string cZ()
	{
		return fho[310] ?? fhp(310, 9373, 32);
	}

	public static string cz()
	{
		return fho[311] ?? fhp(311, 9405, 25);
	}

	public static string DA()
	{
		return fho[312] ?? fhp(312, 9430, 26);
	}

	public static string Da()
	{
		return fho[313] ?? fhp(313, 9456, 82);
	}

	public static string DB()
	{
		return fho[314] ?? fhp(314, 9538, 67);
	}

	public static string Db()
	{
		return fho[315] ?? fhp(315, 9605, 1);
	}

	public static string DC()
	{
		return fho[316] ?? fhp(316, 9606, 3);
	}

	public static string Dc()
	{
		return fho[317] ?? fhp(317, 9609, 2);
	}

	public static string DD()
	{
		return fho[318] ?? fhp(318, 9611, 33);
	}

	public static string Dd()
	{
		return fho[319] ?? fhp(319, 9644, 41);
	}

	public static string DE()
	{
		// The longest slice, 203 bytes from 9685 to 9888. Decoding allocates a string of at most
		// 203 chars, and it happens only once per slot.
		return fho[320] ?? fhp(320, 9685, 203);
	}

	public static string De()
	{
		return fho[321] ?? fhp(321, 9888, 56);
	}

	public static string DF()
	{
		return fho[322] ?? fhp(322, 9944, 66);
	}

	public static string Df()
	{
		return fho[323] ?? fhp(323, 10010, 89);
	}

	public static string DG()
	{
		return fho[324] ?? fhp(324, 10099, 93);
	}

	public static string Dg()
	{
		return fho[325] ?? fhp(325, 10192, 141);
	}

	public static string DH()
	{
		return fho[326] ?? fhp(326, 10333, 18);
	}

	public static string Dh()
	{
		return fho[327] ?? fhp(327, 10351, 14);
	}

	public static string DI()
	{
		return fho[328] ?? fhp(328, 10365, 14);
	}

	public static string Di()
	{
		return fho[329] ?? fhp(329, 10379, 14);
	}

	/// <summary>
	/// Starts a run of six consecutive 16-byte slices at 10393, 10409, 10425, 10441, 10457 and
	/// 10473. Equal lengths say nothing about equal content, because each reads different bytes.
	/// </summary>
	public static string DJ()
	{
		return fho[330] ?? fhp(330, 10393, 16);
	}

	public static string Dj()
	{
		return fho[331] ?? fhp(331, 10409, 16);
	}

	public static string DK()
	{
		return fho[332] ?? fhp(332, 10425, 16);
	}

	public static string Dk()
	{
		return fho[333] ?? fhp(333, 10441, 16);
	}

	public static string DL()
	{
		return fho[334] ?? fhp(334, 10457, 16);
	}

	public static string Dl()
	{
		return fho[335] ?? fhp(335, 10473, 16);
	}

	public static string DM()
	{
		// Starts a run of four 13-byte slices, at 10489, 10502, 10515 and 10528. The run ends at
		// 10541, where the 17-byte slices begin.
		return fho[336] ?? fhp(336, 10489, 13);
	}

	public static string Dm()
	{
		return fho[337] ?? fhp(337, 10502, 13);
	}

	public static string DN()
	{
		return fho[338] ?? fhp(338, 10515, 13);
	}

	public static string Dn()
	{
		return fho[339] ?? fhp(339, 10528, 13);
	}

	public static string DO()
	{
		return fho[340] ?? fhp(340, 10541, 17);
	}

	public static string Do()
	{
		return fho[341] ?? fhp(341, 10558, 17);
	}

	public static string DP()
	{
		return fho[342] ?? fhp(342, 10575, 17);
	}

	public static string Dp()
	{
		return fho[343] ?? fhp(343, 10592, 17);
	}

	public static string DQ()
	{
		return fho[344] ?? fhp(344, 10609, 17);
	}

	public static string Dq()
	{
		return fho[345] ?? fhp(345, 10626, 15);
	}

	public static string DR()
	{
		return fho[346] ?? fhp(346, 10641, 15);
	}

	public static string Dr()
	{
		return fho[347] ?? fhp(347, 10656, 15);
	}

	public static string DS()
	{
		return fho[348] ?? fhp(348, 10671, 11);
	}

	public static string Ds()
	{
		return fho[349] ?? fhp(349, 10682, 12);
	}

	public static string DT()
	{
		return fho[350] ?? fhp(350, 10694, 12);
	}

	public static string Dt()
	{
		return fho[351] ?? fhp(351, 10706, 9);
	}

	public static string DU()
	{
		return fho[352] ?? fhp(352, 10715, 9);
	}

	public static string Du()
	{
		return fho[353] ?? fhp(353, 10724, 10);
	}

	public static string DV()
	{
		return fho[354] ?? fhp(354, 10734, 19);
	}

	public static string Dv()
	{
		return fho[355] ?? fhp(355, 10753, 78);
	}

	public static string DW()
	{
		return fho[356] ?? fhp(356, 10831, 68);
	}

	public static string Dw()
	{
		return fho[357] ?? fhp(357, 10899, 47);
	}

	public static string DX()
	{
		return fho[358] ?? fhp(358, 10946, 39);
	}

	public static string Dx()
	{
		return fho[359] ?? fhp(359, 10985, 63);
	}

	public static string DY()
	{
		return fho[360] ?? fhp(360, 11048, 53);
	}

	public static string Dy()
	{
		return fho[361] ?? fhp(361, 11101, 73);
	}

	public static string DZ()
	{
		return fho[362] ?? fhp(362, 11174, 70);
	}

	public static string Dz()
	{
		// The last accessor. Its slice runs from 11244 for 109 bytes to 11353, which sets the
		// minimum length of fhn. Slot 363 is the highest index used, which sets the minimum length
		// of fho at 364.
		return fho[363] ?? fhp(363, 11244, 109);
	}

	/// <summary>
	/// Shared decode-and-cache step for every accessor. It has no bounds checks of its own, so a
	/// bad index throws IndexOutOfRangeException from the store into fho, and a bad offset or
	/// length throws from GetString. Two threads reaching an empty slot at the same time can both
	/// decode it. Each then writes a string with the same content, and the later write stays in the
	/// slot.
	/// </summary>
	private static string fhp(int index, int offset, int length)
	{
		// Decodes exactly length bytes from offset. With offset 188 and length 2, it reads
		// fhn[188] and fhn[189]. Invalid UTF-8 in the slice becomes replacement characters instead
		// of an exception.
		string value = Encoding.UTF8.GetString(fhn, offset, length);
		// The value is stored before being returned, so the caller's next ?? finds it non-null.
		// Without this store, every call would decode again and return a new string instance.
		fho[index] = value;
		// The caller gets the same reference that was just cached, so the first call and every
		// later call return one shared string.
		return value;
	}
}
