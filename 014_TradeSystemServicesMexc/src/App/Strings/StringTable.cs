/*
 * Serves a fixed set of text values by slicing one shared UTF-8 byte array and decoding each slice
 * only the first time it is requested. Each numbered getter pairs one slot in Cache with one byte
 * range (offset, length) in EncodedBytes, and its number, its Cache index and the index it passes
 * to DecodeString are the same. A getter returns its slot when the slot is non-null; otherwise
 * DecodeString decodes the range, stores the result in that slot and returns it. The ranges sit
 * end to end from offset 0: each offset equals the previous offset plus the previous length.
 * Neither static field has an initializer, so both must be assigned before any getter runs.
 */
using System.Text;

namespace App.Strings
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    internal partial class StringTable
    {
        /// <summary>
        /// Holds all entries back to back as UTF-8 bytes. The lengths passed to DecodeString count
        /// bytes, not characters. The last range is 14649 + 71, which ends at byte 14720, so the
        /// array needs at least 14720 bytes or the later getters throw. If Cache is set but this
        /// field is still null, Encoding.GetString throws ArgumentNullException on the first
        /// decode.
        /// </summary>
        internal static byte[] EncodedBytes;
        /// <summary>
        /// One slot per getter for indices 0 through 348, so the array needs at least 349 elements;
        /// a shorter array makes the higher getters throw IndexOutOfRangeException. A null slot
        /// means the entry has not been decoded yet. If this field itself is null, every getter
        /// throws NullReferenceException at the Cache[n] read, before any bytes are touched. A slot
        /// filled ahead of time is returned as is, and the bytes are never read.
        /// </summary>
        internal static string[] Cache;
        /// <summary>
        /// Decodes one range and remembers it. The index picks the slot and the offset and length
        /// pick the bytes. Nothing checks that they belong together, so a new entry must pass the
        /// same index its getter reads from Cache, and must start where the previous range ends.
        /// </summary>
        private static string DecodeString(int index, int offset, int length)
        {
            // Encoding.UTF8 replaces invalid byte sequences with U+FFFD instead of throwing.
            // Multi-byte sequences give fewer chars than bytes, so a 60-byte range can yield fewer
            // than 60 characters. A range that runs past the array end throws
            // ArgumentOutOfRangeException here, before the slot is written, so the slot stays null
            // and the next call tries again.
            string value = System.Text.Encoding.UTF8.GetString(EncodedBytes, offset, length);
            // This write is what lets the getter's ?? skip decoding on later calls. There is no
            // lock. Two threads that both see a null slot each decode the same bytes and write
            // their own string, and the later write stays. Their callers then hold strings with
            // equal content that may be different instances.
            Cache[index] = value;
            // Returns the reference it just stored, so the first call and later calls on one
            // thread get the same instance.
            return value;
        }
        /// <summary>
        /// First call: Cache[0] is null, so bytes 0 through 31 are decoded and stored in slot 0.
        /// Every later call returns slot 0 directly. This range starts the chain at offset 0.
        /// </summary>
        public static string GetString0() => Cache[0] ?? DecodeString(0, 0, 32);
        /// <summary>
        /// Offset 32 is where GetString0's range ends (0 + 32). This 4-byte range ends at 36, where
        /// GetString2 begins.
        /// </summary>
        public static string GetString1() => Cache[1] ?? DecodeString(1, 32, 4);

        /// <summary>
        /// Starts a run of 66 getters, indices 2 through 67, each reading 60 bytes. Inside the run,
        /// entry n starts at 36 + 60 × (n − 2). For n = 2 that gives 36, and the run ends at 36 +
        /// 66 × 60 = 3996.
        /// </summary>
        public static string GetString2() => Cache[2] ?? DecodeString(2, 36, 60);
        public static string GetString3() => Cache[3] ?? DecodeString(3, 96, 60);
        public static string GetString4() => Cache[4] ?? DecodeString(4, 156, 60);
        public static string GetString5() => Cache[5] ?? DecodeString(5, 216, 60);
        public static string GetString6() => Cache[6] ?? DecodeString(6, 276, 60);
        public static string GetString7() => Cache[7] ?? DecodeString(7, 336, 60);
        public static string GetString8() => Cache[8] ?? DecodeString(8, 396, 60);
        public static string GetString9() => Cache[9] ?? DecodeString(9, 456, 60);
        public static string GetString10() => Cache[10] ?? DecodeString(10, 516, 60);
        public static string GetString11() => Cache[11] ?? DecodeString(11, 576, 60);
        /// <summary>
        /// Worked check of the run formula: n = 12 gives 36 + 60 × 10 = 636, the offset passed
        /// here.
        /// </summary>
        public static string GetString12() => Cache[12] ?? DecodeString(12, 636, 60);
        public static string GetString13() => Cache[13] ?? DecodeString(13, 696, 60);
        public static string GetString14() => Cache[14] ?? DecodeString(14, 756, 60);
        public static string GetString15() => Cache[15] ?? DecodeString(15, 816, 60);
        public static string GetString16() => Cache[16] ?? DecodeString(16, 876, 60);
        public static string GetString17() => Cache[17] ?? DecodeString(17, 936, 60);
        public static string GetString18() => Cache[18] ?? DecodeString(18, 996, 60);
        public static string GetString19() => Cache[19] ?? DecodeString(19, 1056, 60);
        public static string GetString20() => Cache[20] ?? DecodeString(20, 1116, 60);
        public static string GetString21() => Cache[21] ?? DecodeString(21, 1176, 60);
        public static string GetString22() => Cache[22] ?? DecodeString(22, 1236, 60);
        public static string GetString23() => Cache[23] ?? DecodeString(23, 1296, 60);
        public static string GetString24() => Cache[24] ?? DecodeString(24, 1356, 60);
        public static string GetString25() => Cache[25] ?? DecodeString(25, 1416, 60);
        public static string GetString26() => Cache[26] ?? DecodeString(26, 1476, 60);
        public static string GetString27() => Cache[27] ?? DecodeString(27, 1536, 60);
        public static string GetString28() => Cache[28] ?? DecodeString(28, 1596, 60);
        public static string GetString29() => Cache[29] ?? DecodeString(29, 1656, 60);
        /// <summary>
        /// Worked check: n = 30 gives 36 + 60 × 28 = 1716. It ends at 1776, where GetString31
        /// starts.
        /// </summary>
        public static string GetString30() => Cache[30] ?? DecodeString(30, 1716, 60);
        public static string GetString31() => Cache[31] ?? DecodeString(31, 1776, 60);
        public static string GetString32() => Cache[32] ?? DecodeString(32, 1836, 60);
        public static string GetString33() => Cache[33] ?? DecodeString(33, 1896, 60);
        public static string GetString34() => Cache[34] ?? DecodeString(34, 1956, 60);
        public static string GetString35() => Cache[35] ?? DecodeString(35, 2016, 60);
        public static string GetString36() => Cache[36] ?? DecodeString(36, 2076, 60);
        public static string GetString37() => Cache[37] ?? DecodeString(37, 2136, 60);
        public static string GetString38() => Cache[38] ?? DecodeString(38, 2196, 60);
        public static string GetString39() => Cache[39] ?? DecodeString(39, 2256, 60);
        public static string GetString40() => Cache[40] ?? DecodeString(40, 2316, 60);
        public static string GetString41() => Cache[41] ?? DecodeString(41, 2376, 60);
        public static string GetString42() => Cache[42] ?? DecodeString(42, 2436, 60);
        public static string GetString43() => Cache[43] ?? DecodeString(43, 2496, 60);
        public static string GetString44() => Cache[44] ?? DecodeString(44, 2556, 60);
        public static string GetString45() => Cache[45] ?? DecodeString(45, 2616, 60);
        public static string GetString46() => Cache[46] ?? DecodeString(46, 2676, 60);
        public static string GetString47() => Cache[47] ?? DecodeString(47, 2736, 60);
        public static string GetString48() => Cache[48] ?? DecodeString(48, 2796, 60);
        /// <summary>
        /// Mid-run entry: n = 49 gives 36 + 60 × 47 = 2856, and the range ends at 2916 for
        /// GetString50.
        /// </summary>
        public static string GetString49() => Cache[49] ?? DecodeString(49, 2856, 60);
        public static string GetString50() => Cache[50] ?? DecodeString(50, 2916, 60);
        public static string GetString51() => Cache[51] ?? DecodeString(51, 2976, 60);
        public static string GetString52() => Cache[52] ?? DecodeString(52, 3036, 60);
        public static string GetString53() => Cache[53] ?? DecodeString(53, 3096, 60);
        public static string GetString54() => Cache[54] ?? DecodeString(54, 3156, 60);
        public static string GetString55() => Cache[55] ?? DecodeString(55, 3216, 60);
        public static string GetString56() => Cache[56] ?? DecodeString(56, 3276, 60);
        public static string GetString57() => Cache[57] ?? DecodeString(57, 3336, 60);
        public static string GetString58() => Cache[58] ?? DecodeString(58, 3396, 60);
        public static string GetString59() => Cache[59] ?? DecodeString(59, 3456, 60);
        public static string GetString60() => Cache[60] ?? DecodeString(60, 3516, 60);
        public static string GetString61() => Cache[61] ?? DecodeString(61, 3576, 60);

        /// <summary>
        /// Worked check: n = 62 gives 36 + 60 × 60 = 3636, matching the offset here and the 3576 +
        /// 60 end of GetString61.
        /// </summary>
        public static string GetString62() => Cache[62] ?? DecodeString(62, 3636, 60);
        public static string GetString63() => Cache[63] ?? DecodeString(63, 3696, 60);
        public static string GetString64() => Cache[64] ?? DecodeString(64, 3756, 60);
        public static string GetString65() => Cache[65] ?? DecodeString(65, 3816, 60);
        public static string GetString66() => Cache[66] ?? DecodeString(66, 3876, 60);
        /// <summary>
        /// Last entry of the 60-byte run: 3936 + 60 = 3996. An edit to any length inside the run
        /// moves every offset after it, including this one.
        /// </summary>
        public static string GetString67() => Cache[67] ?? DecodeString(67, 3936, 60);

        /// <summary>
        /// First length outside the run. It starts at 3996, where the run ends, and its 56 bytes
        /// end at 4052.
        /// </summary>
        public static string GetString68() => Cache[68] ?? DecodeString(68, 3996, 56);

        /// <summary>
        /// 4052 = 3996 + 56. From here on the lengths vary from entry to entry, so each offset has
        /// to be found by adding the previous length, not by a formula.
        /// </summary>
        public static string GetString69() => Cache[69] ?? DecodeString(69, 4052, 7);

        public static string GetString70() => Cache[70] ?? DecodeString(70, 4059, 11);

        public static string GetString71() => Cache[71] ?? DecodeString(71, 4070, 20);

        public static string GetString72() => Cache[72] ?? DecodeString(72, 4090, 17);

        public static string GetString73() => Cache[73] ?? DecodeString(73, 4107, 13);

        public static string GetString74() => Cache[74] ?? DecodeString(74, 4120, 12);

        public static string GetString75() => Cache[75] ?? DecodeString(75, 4132, 14);

        public static string GetString76() => Cache[76] ?? DecodeString(76, 4146, 15);

        public static string GetString77() => Cache[77] ?? DecodeString(77, 4161, 17);

        public static string GetString78() => Cache[78] ?? DecodeString(78, 4178, 16);

        public static string GetString79() => Cache[79] ?? DecodeString(79, 4194, 6);

        public static string GetString80() => Cache[80] ?? DecodeString(80, 4200, 8);

        public static string GetString81() => Cache[81] ?? DecodeString(81, 4208, 10);

        /// <summary>
        /// 4218 = 4208 + 10 from GetString81. This 8-byte range ends at 4226, which GetString83
        /// uses as its start.
        /// </summary>
        public static string GetString82() => Cache[82] ?? DecodeString(82, 4218, 8);
        public static string GetString83() => Cache[83] ?? DecodeString(83, 4226, 4);
        public static string GetString84() => Cache[84] ?? DecodeString(84, 4230, 5);
        public static string GetString85() => Cache[85] ?? DecodeString(85, 4235, 9);
        public static string GetString86() => Cache[86] ?? DecodeString(86, 4244, 5);
        public static string GetString87() => Cache[87] ?? DecodeString(87, 4249, 8);
        public static string GetString88() => Cache[88] ?? DecodeString(88, 4257, 9);
        public static string GetString89() => Cache[89] ?? DecodeString(89, 4266, 4);
        public static string GetString90() => Cache[90] ?? DecodeString(90, 4270, 4);
        public static string GetString91() => Cache[91] ?? DecodeString(91, 4274, 4);
        public static string GetString92() => Cache[92] ?? DecodeString(92, 4278, 11);
        public static string GetString93() => Cache[93] ?? DecodeString(93, 4289, 9);
        public static string GetString94() => Cache[94] ?? DecodeString(94, 4298, 7);
        /// <summary>
        /// A 2-byte range decodes to one or two characters, depending on whether the bytes form one
        /// multi-byte sequence.
        /// </summary>
        public static string GetString95() => Cache[95] ?? DecodeString(95, 4305, 2);
        /// <summary>
        /// 4307 = 4305 + 2. The 2-byte entry just above moves this offset forward by only two
        /// bytes.
        /// </summary>
        public static string GetString96() => Cache[96] ?? DecodeString(96, 4307, 8);
        public static string GetString97() => Cache[97] ?? DecodeString(97, 4315, 6);
        public static string GetString98() => Cache[98] ?? DecodeString(98, 4321, 8);
        public static string GetString99() => Cache[99] ?? DecodeString(99, 4329, 9);
        public static string GetString100() => Cache[100] ?? DecodeString(100, 4338, 7);
        public static string GetString101() => Cache[101] ?? DecodeString(101, 4345, 12);
        public static string GetString102() => Cache[102] ?? DecodeString(102, 4357, 14);
        public static string GetString103() => Cache[103] ?? DecodeString(103, 4371, 16);
        public static string GetString104() => Cache[104] ?? DecodeString(104, 4387, 18);
        public static string GetString105() => Cache[105] ?? DecodeString(105, 4405, 16);
        public static string GetString106() => Cache[106] ?? DecodeString(106, 4421, 6);
        public static string GetString107() => Cache[107] ?? DecodeString(107, 4427, 6);
        public static string GetString108() => Cache[108] ?? DecodeString(108, 4433, 11);
        public static string GetString109() => Cache[109] ?? DecodeString(109, 4444, 12);

        public static string GetString110() => Cache[110] ?? DecodeString(110, 4456, 5);
        public static string GetString111() => Cache[111] ?? DecodeString(111, 4461, 5);
        public static string GetString112() => Cache[112] ?? DecodeString(112, 4466, 11);
        public static string GetString113() => Cache[113] ?? DecodeString(113, 4477, 8);
        public static string GetString114() => Cache[114] ?? DecodeString(114, 4485, 16);

        public static string GetString115() => Cache[115] ?? DecodeString(115, 4501, 10);

        public static string GetString116() => Cache[116] ?? DecodeString(116, 4511, 11);
        public static string GetString117() => Cache[117] ?? DecodeString(117, 4522, 7);
        public static string GetString118() => Cache[118] ?? DecodeString(118, 4529, 13);
        public static string GetString119() => Cache[119] ?? DecodeString(119, 4542, 7);
        public static string GetString120() => Cache[120] ?? DecodeString(120, 4549, 9);
        public static string GetString121() => Cache[121] ?? DecodeString(121, 4558, 11);
        public static string GetString122() => Cache[122] ?? DecodeString(122, 4569, 9);
        public static string GetString123() => Cache[123] ?? DecodeString(123, 4578, 6);
        public static string GetString124() => Cache[124] ?? DecodeString(124, 4584, 13);
        public static string GetString125() => Cache[125] ?? DecodeString(125, 4597, 19);
        public static string GetString126() => Cache[126] ?? DecodeString(126, 4616, 12);
        public static string GetString127() => Cache[127] ?? DecodeString(127, 4628, 18);
        public static string GetString128() => Cache[128] ?? DecodeString(128, 4646, 4);
        public static string GetString129() => Cache[129] ?? DecodeString(129, 4650, 8);
        public static string GetString130() => Cache[130] ?? DecodeString(130, 4658, 11);
        public static string GetString131() => Cache[131] ?? DecodeString(131, 4669, 12);
        public static string GetString132() => Cache[132] ?? DecodeString(132, 4681, 12);
        public static string GetString133() => Cache[133] ?? DecodeString(133, 4693, 12);
        public static string GetString134() => Cache[134] ?? DecodeString(134, 4705, 11);
        public static string GetString135() => Cache[135] ?? DecodeString(135, 4716, 6);
        public static string GetString136() => Cache[136] ?? DecodeString(136, 4722, 9);
        /// <summary>
        /// A zero-length range: Encoding.GetString with count 0 returns an empty string without
        /// reading any byte. The empty string is non-null, so it is stored and later calls hit the
        /// ?? branch like any other entry. Its offset equals GetString138's offset, but the two do
        /// not overlap because this one reads nothing.
        /// </summary>
        public static string GetString137() => Cache[137] ?? DecodeString(137, 4731, 0);
        /// <summary>
        /// Shares offset 4731 with the zero-length GetString137 above (4722 + 9 + 0). Its 5 bytes
        /// end at 4736.
        /// </summary>
        public static string GetString138() => Cache[138] ?? DecodeString(138, 4731, 5);
        public static string GetString139() => Cache[139] ?? DecodeString(139, 4736, 4);
        public static string GetString140() => Cache[140] ?? DecodeString(140, 4740, 3);
        public static string GetString141() => Cache[141] ?? DecodeString(141, 4743, 5);
        public static string GetString142() => Cache[142] ?? DecodeString(142, 4748, 11);
        /// <summary>
        /// A one-byte range. With Encoding.UTF8's replacement behaviour, a single byte always
        /// decodes to exactly one character.
        /// </summary>
        public static string GetString143() => Cache[143] ?? DecodeString(143, 4759, 1);
        public static string GetString144() => Cache[144] ?? DecodeString(144, 4760, 21);
        public static string GetString145() => Cache[145] ?? DecodeString(145, 4781, 14);
        public static string GetString146() => Cache[146] ?? DecodeString(146, 4795, 3);
        public static string GetString147() => Cache[147] ?? DecodeString(147, 4798, 7);
        public static string GetString148() => Cache[148] ?? DecodeString(148, 4805, 4);
        public static string GetString149() => Cache[149] ?? DecodeString(149, 4809, 8);
        public static string GetString150() => Cache[150] ?? DecodeString(150, 4817, 3);
        public static string GetString151() => Cache[151] ?? DecodeString(151, 4820, 5);
        public static string GetString152() => Cache[152] ?? DecodeString(152, 4825, 6);
        public static string GetString153() => Cache[153] ?? DecodeString(153, 4831, 5);
        public static string GetString154() => Cache[154] ?? DecodeString(154, 4836, 4);
        public static string GetString155() => Cache[155] ?? DecodeString(155, 4840, 8);
        /// <summary>
        /// Another one-byte range, 4848 to 4849, directly followed by GetString157 at 4849.
        /// </summary>
        public static string GetString156() => Cache[156] ?? DecodeString(156, 4848, 1);
        public static string GetString157() => Cache[157] ?? DecodeString(157, 4849, 17);
        public static string GetString158() => Cache[158] ?? DecodeString(158, 4866, 16);
        public static string GetString159() => Cache[159] ?? DecodeString(159, 4882, 12);
        public static string GetString160() => Cache[160] ?? DecodeString(160, 4894, 14);
        public static string GetString161() => Cache[161] ?? DecodeString(161, 4908, 12);
        public static string GetString162() => Cache[162] ?? DecodeString(162, 4920, 2);
        public static string GetString163() => Cache[163] ?? DecodeString(163, 4922, 11);
        public static string GetString164() => Cache[164] ?? DecodeString(164, 4933, 6);
        public static string GetString165() => Cache[165] ?? DecodeString(165, 4939, 6);
        public static string GetString166() => Cache[166] ?? DecodeString(166, 4945, 11);
        public static string GetString167() => Cache[167] ?? DecodeString(167, 4956, 17);
        public static string GetString168() => Cache[168] ?? DecodeString(168, 4973, 10);
        public static string GetString169() => Cache[169] ?? DecodeString(169, 4983, 11);

        /// <summary>
        /// 107 bytes, the first range longer than 100. It starts at 4994 = 4983 + 11 and ends at
        /// 5101.
        /// </summary>
        public static string GetString170() => Cache[170] ?? DecodeString(170, 4994, 107);
        public static string GetString171() => Cache[171] ?? DecodeString(171, 5101, 5);
        public static string GetString172() => Cache[172] ?? DecodeString(172, 5106, 60);
        public static string GetString173() => Cache[173] ?? DecodeString(173, 5166, 63);
        public static string GetString174() => Cache[174] ?? DecodeString(174, 5229, 63);
        public static string GetString175() => Cache[175] ?? DecodeString(175, 5292, 15);
        public static string GetString176() => Cache[176] ?? DecodeString(176, 5307, 88);
        public static string GetString177() => Cache[177] ?? DecodeString(177, 5395, 54);
        public static string GetString178() => Cache[178] ?? DecodeString(178, 5449, 64);
        public static string GetString179() => Cache[179] ?? DecodeString(179, 5513, 81);
        public static string GetString180() => Cache[180] ?? DecodeString(180, 5594, 85);
        public static string GetString181() => Cache[181] ?? DecodeString(181, 5679, 67);
        /// <summary>
        /// Two adjacent one-byte ranges, 5746 and 5747, come after the 67-byte range of
        /// GetString181 (5679 + 67 = 5746).
        /// </summary>
        public static string GetString182() => Cache[182] ?? DecodeString(182, 5746, 1);
        public static string GetString183() => Cache[183] ?? DecodeString(183, 5747, 1);
        public static string GetString184() => Cache[184] ?? DecodeString(184, 5748, 10);
        public static string GetString185() => Cache[185] ?? DecodeString(185, 5758, 15);
        public static string GetString186() => Cache[186] ?? DecodeString(186, 5773, 90);
        public static string GetString187() => Cache[187] ?? DecodeString(187, 5863, 90);
        public static string GetString188() => Cache[188] ?? DecodeString(188, 5953, 95);
        public static string GetString189() => Cache[189] ?? DecodeString(189, 6048, 95);
        public static string GetString190() => Cache[190] ?? DecodeString(190, 6143, 4);
        public static string GetString191() => Cache[191] ?? DecodeString(191, 6147, 65);
        /// <summary>
        /// 6212 = 6147 + 65 from GetString191. The 44 bytes end at 6256.
        /// </summary>
        public static string GetString192() => Cache[192] ?? DecodeString(192, 6212, 44);
        public static string GetString193() => Cache[193] ?? DecodeString(193, 6256, 17);
        public static string GetString194() => Cache[194] ?? DecodeString(194, 6273, 59);
        public static string GetString195() => Cache[195] ?? DecodeString(195, 6332, 87);
        public static string GetString196() => Cache[196] ?? DecodeString(196, 6419, 77);
        public static string GetString197() => Cache[197] ?? DecodeString(197, 6496, 77);
        public static string GetString198() => Cache[198] ?? DecodeString(198, 6573, 29);
        public static string GetString199() => Cache[199] ?? DecodeString(199, 6602, 28);
        public static string GetString200() => Cache[200] ?? DecodeString(200, 6630, 82);
        public static string GetString201() => Cache[201] ?? DecodeString(201, 6712, 30);
        public static string GetString202() => Cache[202] ?? DecodeString(202, 6742, 75);
        public static string GetString203() => Cache[203] ?? DecodeString(203, 6817, 113);
        public static string GetString204() => Cache[204] ?? DecodeString(204, 6930, 99);
        public static string GetString205() => Cache[205] ?? DecodeString(205, 7029, 94);
        public static string GetString206() => Cache[206] ?? DecodeString(206, 7123, 98);
        public static string GetString207() => Cache[207] ?? DecodeString(207, 7221, 64);
        public static string GetString208() => Cache[208] ?? DecodeString(208, 7285, 101);
        public static string GetString209() => Cache[209] ?? DecodeString(209, 7386, 99);
        public static string GetString210() => Cache[210] ?? DecodeString(210, 7485, 86);
        public static string GetString211() => Cache[211] ?? DecodeString(211, 7571, 97);
        public static string GetString212() => Cache[212] ?? DecodeString(212, 7668, 66);
        public static string GetString213() => Cache[213] ?? DecodeString(213, 7734, 15);
        public static string GetString214() => Cache[214] ?? DecodeString(214, 7749, 86);
        public static string GetString215() => Cache[215] ?? DecodeString(215, 7835, 21);
        public static string GetString216() => Cache[216] ?? DecodeString(216, 7856, 19);
        public static string GetString217() => Cache[217] ?? DecodeString(217, 7875, 6);
        public static string GetString218() => Cache[218] ?? DecodeString(218, 7881, 81);
        public static string GetString219() => Cache[219] ?? DecodeString(219, 7962, 78);
        public static string GetString220() => Cache[220] ?? DecodeString(220, 8040, 93);
        /// <summary>
        /// 93 bytes from 8040, ending at 8133. It is followed by a run of short ranges of 2 to 5
        /// bytes that ends at 8176.
        /// </summary>
        public static string GetString221() => Cache[221] ?? DecodeString(221, 8133, 4);
        public static string GetString222() => Cache[222] ?? DecodeString(222, 8137, 4);
        public static string GetString223() => Cache[223] ?? DecodeString(223, 8141, 4);
        public static string GetString224() => Cache[224] ?? DecodeString(224, 8145, 3);
        public static string GetString225() => Cache[225] ?? DecodeString(225, 8148, 3);
        public static string GetString226() => Cache[226] ?? DecodeString(226, 8151, 4);
        public static string GetString227() => Cache[227] ?? DecodeString(227, 8155, 4);
        public static string GetString228() => Cache[228] ?? DecodeString(228, 8159, 5);
        public static string GetString229() => Cache[229] ?? DecodeString(229, 8164, 5);
        public static string GetString230() => Cache[230] ?? DecodeString(230, 8169, 5);
        public static string GetString231() => Cache[231] ?? DecodeString(231, 8174, 2);
        public static string GetString232() => Cache[232] ?? DecodeString(232, 8176, 111);
        public static string GetString233() => Cache[233] ?? DecodeString(233, 8287, 28);
        public static string GetString234() => Cache[234] ?? DecodeString(234, 8315, 1);
        /// <summary>
        /// 143 bytes starting right after the one-byte range at 8315, so 8316 + 143 = 8459, the
        /// start of GetString236.
        /// </summary>
        public static string GetString235() => Cache[235] ?? DecodeString(235, 8316, 143);
        public static string GetString236() => Cache[236] ?? DecodeString(236, 8459, 12);
        public static string GetString237() => Cache[237] ?? DecodeString(237, 8471, 12);
        public static string GetString238() => Cache[238] ?? DecodeString(238, 8483, 12);
        public static string GetString239() => Cache[239] ?? DecodeString(239, 8495, 11);
        public static string GetString240() => Cache[240] ?? DecodeString(240, 8506, 6);
        public static string GetString241() => Cache[241] ?? DecodeString(241, 8512, 98);
        public static string GetString242() => Cache[242] ?? DecodeString(242, 8610, 88);
        public static string GetString243() => Cache[243] ?? DecodeString(243, 8698, 98);
        public static string GetString244() => Cache[244] ?? DecodeString(244, 8796, 50);
        /// <summary>
        /// 149 bytes from 8846, ending at 8995 = GetString246's offset.
        /// </summary>
        public static string GetString245() => Cache[245] ?? DecodeString(245, 8846, 149);
        public static string GetString246() => Cache[246] ?? DecodeString(246, 8995, 130);
        public static string GetString247() => Cache[247] ?? DecodeString(247, 9125, 42);
        public static string GetString248() => Cache[248] ?? DecodeString(248, 9167, 1);
        public static string GetString249() => Cache[249] ?? DecodeString(249, 9168, 15);
        public static string GetString250() => Cache[250] ?? DecodeString(250, 9183, 8);
        public static string GetString251() => Cache[251] ?? DecodeString(251, 9191, 12);
        public static string GetString252() => Cache[252] ?? DecodeString(252, 9203, 63);
        public static string GetString253() => Cache[253] ?? DecodeString(253, 9266, 101);
        public static string GetString254() => Cache[254] ?? DecodeString(254, 9367, 89);
        public static string GetString255() => Cache[255] ?? DecodeString(255, 9456, 66);
        public static string GetString256() => Cache[256] ?? DecodeString(256, 9522, 66);
        public static string GetString257() => Cache[257] ?? DecodeString(257, 9588, 91);
        public static string GetString258() => Cache[258] ?? DecodeString(258, 9679, 67);
        public static string GetString259() => Cache[259] ?? DecodeString(259, 9746, 8);
        public static string GetString260() => Cache[260] ?? DecodeString(260, 9754, 7);
        public static string GetString261() => Cache[261] ?? DecodeString(261, 9761, 58);
        /// <summary>
        /// 9819 = 9761 + 58. The 71 bytes end at 9890.
        /// </summary>
        public static string GetString262() => Cache[262] ?? DecodeString(262, 9819, 71);
        public static string GetString263() => Cache[263] ?? DecodeString(263, 9890, 58);
        public static string GetString264() => Cache[264] ?? DecodeString(264, 9948, 15);
        public static string GetString265() => Cache[265] ?? DecodeString(265, 9963, 76);
        public static string GetString266() => Cache[266] ?? DecodeString(266, 10039, 80);
        public static string GetString267() => Cache[267] ?? DecodeString(267, 10119, 85);
        public static string GetString268() => Cache[268] ?? DecodeString(268, 10204, 89);
        public static string GetString269() => Cache[269] ?? DecodeString(269, 10293, 93);
        public static string GetString270() => Cache[270] ?? DecodeString(270, 10386, 98);
        public static string GetString271() => Cache[271] ?? DecodeString(271, 10484, 68);
        public static string GetString272() => Cache[272] ?? DecodeString(272, 10552, 47);
        public static string GetString273() => Cache[273] ?? DecodeString(273, 10599, 90);
        public static string GetString274() => Cache[274] ?? DecodeString(274, 10689, 19);
        public static string GetString275() => Cache[275] ?? DecodeString(275, 10708, 24);
        public static string GetString276() => Cache[276] ?? DecodeString(276, 10732, 116);
        public static string GetString277() => Cache[277] ?? DecodeString(277, 10848, 94);
        /// <summary>
        /// 150 bytes from 10942, ending at 11092 where GetString279 begins.
        /// </summary>
        public static string GetString278() => Cache[278] ?? DecodeString(278, 10942, 150);
        public static string GetString279() => Cache[279] ?? DecodeString(279, 11092, 99);
        public static string GetString280() => Cache[280] ?? DecodeString(280, 11191, 22);
        /// <summary>
        /// The longest range in the table: 173 bytes from 11213, ending at 11386 = GetString282's
        /// offset. Fewer characters than bytes come back if the range holds multi-byte sequences.
        /// </summary>
        public static string GetString281() => Cache[281] ?? DecodeString(281, 11213, 173);
        public static string GetString282() => Cache[282] ?? DecodeString(282, 11386, 97);
        public static string GetString283() => Cache[283] ?? DecodeString(283, 11483, 19);
        public static string GetString284() => Cache[284] ?? DecodeString(284, 11502, 125);
        public static string GetString285() => Cache[285] ?? DecodeString(285, 11627, 94);
        public static string GetString286() => Cache[286] ?? DecodeString(286, 11721, 100);
        public static string GetString287() => Cache[287] ?? DecodeString(287, 11821, 69);
        public static string GetString288() => Cache[288] ?? DecodeString(288, 11890, 4);
        public static string GetString289() => Cache[289] ?? DecodeString(289, 11894, 5);
        public static string GetString290() => Cache[290] ?? DecodeString(290, 11899, 4);
        public static string GetString291() => Cache[291] ?? DecodeString(291, 11903, 27);
        public static string GetString292() => Cache[292] ?? DecodeString(292, 11930, 3);
        public static string GetString293() => Cache[293] ?? DecodeString(293, 11933, 9);
        public static string GetString294() => Cache[294] ?? DecodeString(294, 11942, 17);
        public static string GetString295() => Cache[295] ?? DecodeString(295, 11959, 12);
        public static string GetString296() => Cache[296] ?? DecodeString(296, 11971, 11);
        public static string GetString297() => Cache[297] ?? DecodeString(297, 11982, 11);
        public static string GetString298() => Cache[298] ?? DecodeString(298, 11993, 16);
        public static string GetString299() => Cache[299] ?? DecodeString(299, 12009, 86);
        /// <summary>
        /// 3 bytes from 12095 (12009 + 86). They end at 12098, where the 70-byte GetString301
        /// starts.
        /// </summary>
        public static string GetString300() => Cache[300] ?? DecodeString(300, 12095, 3);
        public static string GetString301() => Cache[301] ?? DecodeString(301, 12098, 70);
        public static string GetString302() => Cache[302] ?? DecodeString(302, 12168, 7);
        public static string GetString303() => Cache[303] ?? DecodeString(303, 12175, 94);
        public static string GetString304() => Cache[304] ?? DecodeString(304, 12269, 75);
        public static string GetString305() => Cache[305] ?? DecodeString(305, 12344, 79);
        public static string GetString306() => Cache[306] ?? DecodeString(306, 12423, 72);
        public static string GetString307() => Cache[307] ?? DecodeString(307, 12495, 91);
        public static string GetString308() => Cache[308] ?? DecodeString(308, 12586, 18);
        public static string GetString309() => Cache[309] ?? DecodeString(309, 12604, 36);
        public static string GetString310() => Cache[310] ?? DecodeString(310, 12640, 40);
        public static string GetString311() => Cache[311] ?? DecodeString(311, 12680, 7);
        public static string GetString312() => Cache[312] ?? DecodeString(312, 12687, 26);
        /// <summary>
        /// One byte at 12713 (12687 + 26). The next range begins at 12714.
        /// </summary>
        public static string GetString313() => Cache[313] ?? DecodeString(313, 12713, 1);
        public static string GetString314() => Cache[314] ?? DecodeString(314, 12714, 84);
        public static string GetString315() => Cache[315] ?? DecodeString(315, 12798, 95);
        public static string GetString316() => Cache[316] ?? DecodeString(316, 12893, 6);
        /// <summary>
        /// 146 bytes from 12899 = 12893 + 6, ending at 13045.
        /// </summary>
        public static string GetString317() => Cache[317] ?? DecodeString(317, 12899, 146);
        public static string GetString318() => Cache[318] ?? DecodeString(318, 13045, 87);
        public static string GetString319() => Cache[319] ?? DecodeString(319, 13132, 77);
        public static string GetString320() => Cache[320] ?? DecodeString(320, 13209, 101);
        public static string GetString321() => Cache[321] ?? DecodeString(321, 13310, 53);
        public static string GetString322() => Cache[322] ?? DecodeString(322, 13363, 132);
        public static string GetString323() => Cache[323] ?? DecodeString(323, 13495, 7);
        public static string GetString324() => Cache[324] ?? DecodeString(324, 13502, 86);
        public static string GetString325() => Cache[325] ?? DecodeString(325, 13588, 76);
        public static string GetString326() => Cache[326] ?? DecodeString(326, 13664, 89);
        public static string GetString327() => Cache[327] ?? DecodeString(327, 13753, 45);
        /// <summary>
        /// One byte at 13798 = 13753 + 45, just before the 4-byte GetString329.
        /// </summary>
        public static string GetString328() => Cache[328] ?? DecodeString(328, 13798, 1);
        public static string GetString329() => Cache[329] ?? DecodeString(329, 13799, 4);
        public static string GetString330() => Cache[330] ?? DecodeString(330, 13803, 7);
        public static string GetString331() => Cache[331] ?? DecodeString(331, 13810, 89);
        public static string GetString332() => Cache[332] ?? DecodeString(332, 13899, 5);
        public static string GetString333() => Cache[333] ?? DecodeString(333, 13904, 17);
        public static string GetString334() => Cache[334] ?? DecodeString(334, 13921, 10);
        public static string GetString335() => Cache[335] ?? DecodeString(335, 13931, 7);
        public static string GetString336() => Cache[336] ?? DecodeString(336, 13938, 74);
        public static string GetString337() => Cache[337] ?? DecodeString(337, 14012, 32);
        public static string GetString338() => Cache[338] ?? DecodeString(338, 14044, 78);
        public static string GetString339() => Cache[339] ?? DecodeString(339, 14122, 36);
        public static string GetString340() => Cache[340] ?? DecodeString(340, 14158, 67);
        public static string GetString341() => Cache[341] ?? DecodeString(341, 14225, 12);
        /// <summary>
        /// 3 bytes at 14237 (14225 + 12), ending at 14240 for GetString343.
        /// </summary>
        public static string GetString342() => Cache[342] ?? DecodeString(342, 14237, 3);
        public static string GetString343() => Cache[343] ?? DecodeString(343, 14240, 87);
        public static string GetString344() => Cache[344] ?? DecodeString(344, 14327, 68);
        public static string GetString345() => Cache[345] ?? DecodeString(345, 14395, 89);
        public static string GetString346() => Cache[346] ?? DecodeString(346, 14484, 81);
        public static string GetString347() => Cache[347] ?? DecodeString(347, 14565, 84);
        /// <summary>
        /// Last entry, index 348: its range 14649 + 71 ends at 14720, which sets the minimum
        /// EncodedBytes length. Its index sets the minimum Cache length at 349. A new entry added
        /// after it would start at 14720 and use index 349, and both arrays would have to grow to
        /// match.
        /// </summary>
        public static string GetString348() => Cache[348] ?? DecodeString(348, 14649, 71);
    }
}
