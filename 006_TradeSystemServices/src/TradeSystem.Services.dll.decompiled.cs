/*
 * Serves a fixed table of 369 strings. Each string is stored as a run of UTF-8 bytes inside one
 * shared byte array and is decoded only when first requested. Every numbered accessor hands Decode
 * its own cache slot, a byte offset and a byte length. Decode converts that slice, writes the text
 * into the slot and returns it; after that, the accessor's ?? returns the slot without decoding
 * again. The slices sit end to end, each offset being the previous offset plus the previous
 * length, so together they cover bytes 0 through 19423.
 */
#nullable enable

namespace TradeSystem.Services
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    internal partial class StringPool
    {
        /// <summary>
        /// Holds every string's UTF-8 bytes back to back, and the accessors address it only by byte
        /// offset and byte length, so its content and order must match the hard-coded pairs
        /// exactly. It must be non-null and at least 19424 bytes long, which is the end of the last
        /// slice (19415 + 9). A shorter array makes GetString throw ArgumentOutOfRangeException for
        /// any slice that runs past its end. Replacing it after some slots are filled leaves those
        /// slots holding strings decoded from the old bytes.
        /// </summary>
        internal static byte[] Data;

        /// <summary>
        /// One slot per accessor, indexed by the number in the accessor's name. A null slot means
        /// that string has not been decoded yet, and a non-null slot is returned as it is. The
        /// array needs at least 369 slots (0 through 368); if it is null, each accessor throws
        /// NullReferenceException on its first read of a slot. Setting a slot back to null makes
        /// the next call decode it again from Data.
        /// </summary>
        internal static string[] Cache;

        /// <summary>
        /// Every accessor below has this shape: the number in its name, the Cache slot and Decode's
        /// first argument are the same value, and the offset and length are constants fixed for
        /// that slot.
        /// </summary>
        public static string String0()
        {
            // Worked trace of the shared pattern: the first call finds Cache[0] null, so Decode
            // reads bytes 0 through 10 (offset 0, length 11), stores the text in Cache[0] and
            // returns it. The second call finds Cache[0] non-null, and ?? skips Decode entirely.
            return Cache[0] ?? Decode(0, 0, 11);
        }

        public static string String1()
        {
            // The slice starts at 11 because String0 ends there (0 + 11). The next offset is 11 +
            // 14 = 25, which is where String2 begins.
            return Cache[1] ?? Decode(1, 11, 14);
        }

        public static string String2()
        {
            // Lengths count bytes, not characters. 16 bytes give 16 characters only if each
            // character is single-byte in UTF-8; a character stored in two bytes shortens the
            // decoded string by one.
            return Cache[2] ?? Decode(2, 25, 16);
        }

        public static string String3()
        {
            // 41 + 22 = 63 is the offset String4 starts at. Slices never overlap or leave gaps, so
            // changing one length without shifting every later offset misaligns all the strings
            // after it.
            return Cache[3] ?? Decode(3, 41, 22);
        }

        public static string String4()
        {
            // Bytes 63 through 77: the inclusive end is offset + length - 1, so 63 + 15 - 1 = 77,
            // and String5 picks up at 78.
            return Cache[4] ?? Decode(4, 63, 15);
        }

        public static string String5()
        {
            // Decoding costs one pass over these 18 bytes and one string allocation, paid once per
            // slot for as long as the slot stays filled.
            return Cache[5] ?? Decode(5, 78, 18);
        }

        public static string String6()
        {
            // A 6-byte slice at 96; String7 begins at 102 = 96 + 6.
            return Cache[6] ?? Decode(6, 96, 6);
        }

        public static string String7()
        {
            // Seven bytes at 102, ending at 108; String8's offset of 109 is 102 + 7.
            return Cache[7] ?? Decode(7, 102, 7);
        }

        public static string String8()
        {
            // 26 bytes from 109. Because the offset is a constant, moving this string within Data
            // means editing this number and every later offset too.
            return Cache[8] ?? Decode(8, 109, 26);
        }

        public static string String9()
        {
            // 91 bytes from 135 through 225 inclusive; the next slice starts at 226.
            return Cache[9] ?? Decode(9, 135, 91);
        }

        public static string String10()
        {
            // 78 bytes starting at 226 = 135 + 91, the end of String9's slice.
            return Cache[10] ?? Decode(10, 226, 78);
        }

        public static string String11()
        {
            // A short 6-byte slice between two longer ones. Length, not position, decides how much
            // is read, so this call reads bytes 304 through 309.
            return Cache[11] ?? Decode(11, 304, 6);
        }

        public static string String12()
        {
            // 97 bytes at 310. A decoded string is never null, so once filled the slot stays
            // non-null unless Cache itself is changed.
            return Cache[12] ?? Decode(12, 310, 97);
        }

        public static string String13()
        {
            // 116 bytes at 407, ending at 522; 407 + 116 = 523 is String14's offset.
            return Cache[13] ?? Decode(13, 407, 116);
        }

        public static string String14()
        {
            // 55 bytes at 523 = 407 + 116.
            return Cache[14] ?? Decode(14, 523, 55);
        }

        public static string String15()
        {
            return Cache[15] ?? Decode(15, 578, 85);
        }

        public static string String16()
        {
            return Cache[16] ?? Decode(16, 663, 81);
        }

        public static string String17()
        {
            // 56 bytes at 744, the same length as String18's slice that follows at 800. Equal
            // lengths do not make the slices interchangeable, since each is read from its own
            // offset.
            return Cache[17] ?? Decode(17, 744, 56);
        }

        public static string String18()
        {
            // Starts at 800 = 744 + 56 and runs to 855.
            return Cache[18] ?? Decode(18, 800, 56);
        }

        public static string String19()
        {
            return Cache[19] ?? Decode(19, 856, 69);
        }

        public static string String20()
        {
            return Cache[20] ?? Decode(20, 925, 85);
        }

        public static string String21()
        {
            // 61 bytes at 1010 = 925 + 85.
            return Cache[21] ?? Decode(21, 1010, 61);
        }

        public static string String22()
        {
            return Cache[22] ?? Decode(22, 1071, 87);
        }

        public static string String23()
        {
            // 142 bytes at 1158 (1071 + 87), the first of several consecutive slices longer than
            // 100 bytes.
            return Cache[23] ?? Decode(23, 1158, 142);
        }

        public static string String24()
        {
            // 167 bytes at 1300. String25 also reads 167 bytes, from 1467 = 1300 + 167.
            return Cache[24] ?? Decode(24, 1300, 167);
        }

        public static string String25()
        {
            return Cache[25] ?? Decode(25, 1467, 167);
        }

        public static string String26()
        {
            return Cache[26] ?? Decode(26, 1634, 133);
        }

        public static string String27()
        {
            // 181 bytes at 1767; the next slice begins at 1767 + 181 = 1948.
            return Cache[27] ?? Decode(27, 1767, 181);
        }

        public static string String28()
        {
            // The longest slice in the table at 349 bytes, 1948 through 2296. The decoded string
            // has at most 349 characters, and fewer if any character takes more than one byte.
            return Cache[28] ?? Decode(28, 1948, 349);
        }

        public static string String29()
        {
            // A 6-byte slice at 2297, straight after String28's 349 bytes (1948 + 349 = 2297).
            return Cache[29] ?? Decode(29, 2297, 6);
        }

        public static string String30()
        {
            // 100 bytes at 2303 = 2297 + 6, ending at 2402.
            return Cache[30] ?? Decode(30, 2303, 100);
        }

        public static string String31()
        {
            return Cache[31] ?? Decode(31, 2403, 87);
        }

        public static string String32()
        {
            // String32, String33 and String34 each read 2 bytes, at 2490, 2492 and 2494. Two bytes
            // decode to one or two characters, depending on whether they form a single two-byte
            // UTF-8 sequence.
            return Cache[32] ?? Decode(32, 2490, 2);
        }

        public static string String33()
        {
            return Cache[33] ?? Decode(33, 2492, 2);
        }

        public static string String34()
        {
            return Cache[34] ?? Decode(34, 2494, 2);
        }

        public static string String35()
        {
            // 258 bytes from 2496 = 2494 + 2, the second-longest slice after String28's.
            return Cache[35] ?? Decode(35, 2496, 258);
        }

        public static string String36()
        {
            // Three bytes at 2754, then String37 at 2757.
            return Cache[36] ?? Decode(36, 2754, 3);
        }

        public static string String37()
        {
            return Cache[37] ?? Decode(37, 2757, 140);
        }

        public static string String38()
        {
            // 153 bytes at 2897 = 2757 + 140.
            return Cache[38] ?? Decode(38, 2897, 153);
        }

        public static string String39()
        {
            return Cache[39] ?? Decode(39, 3050, 155);
        }

        public static string String40()
        {
            // 153 bytes at 3205, the same length as String38's slice at 2897; each is still
            // decoded and cached under its own slot.
            return Cache[40] ?? Decode(40, 3205, 153);
        }

        public static string String41()
        {
            return Cache[41] ?? Decode(41, 3358, 165);
        }

        public static string String42()
        {
            // 194 bytes from 3523 = 3358 + 165.
            return Cache[42] ?? Decode(42, 3523, 194);
        }

        public static string String43()
        {
            // 165 bytes at 3717, the same length as String41's slice at 3358.
            return Cache[43] ?? Decode(43, 3717, 165);
        }

        public static string String44()
        {
            return Cache[44] ?? Decode(44, 3882, 96);
        }

        public static string String45()
        {
            return Cache[45] ?? Decode(45, 3978, 74);
        }

        public static string String46()
        {
            // 31 bytes at 4052 = 3978 + 74.
            return Cache[46] ?? Decode(46, 4052, 31);
        }

        public static string String47()
        {
            return Cache[47] ?? Decode(47, 4083, 18);
        }

        public static string String48()
        {
            // 204 bytes at 4101 = 4083 + 18.
            return Cache[48] ?? Decode(48, 4101, 204);
        }

        public static string String49()
        {
            // 238 bytes at 4305 = 4101 + 204.
            return Cache[49] ?? Decode(49, 4305, 238);
        }

        public static string String50()
        {
            return Cache[50] ?? Decode(50, 4543, 130);
        }

        public static string String51()
        {
            // 250 bytes at 4673, running to 4922; String52 starts at 4923.
            return Cache[51] ?? Decode(51, 4673, 250);
        }

        public static string String52()
        {
            return Cache[52] ?? Decode(52, 4923, 137);
        }

        public static string String53()
        {
            // 37 bytes at 5060 = 4923 + 137.
            return Cache[53] ?? Decode(53, 5060, 37);
        }

        public static string String54()
        {
            return Cache[54] ?? Decode(54, 5097, 89);
        }

        public static string String55()
        {
            // A single byte at 5186. It decodes to one character if its value is below 0x80;
            // otherwise, because a lone byte at or above 0x80 is not valid UTF-8, it decodes to
            // the replacement character.
            return Cache[55] ?? Decode(55, 5186, 1);
        }

        public static string String56()
        {
            // Starts at 5187, one past String55's single byte.
            return Cache[56] ?? Decode(56, 5187, 99);
        }

        public static string String57()
        {
            return Cache[57] ?? Decode(57, 5286, 112);
        }

        public static string String58()
        {
            return Cache[58] ?? Decode(58, 5398, 119);
        }

        public static string String59()
        {
            // 182 bytes at 5517 (5398 + 119).
            return Cache[59] ?? Decode(59, 5517, 182);
        }

        public static string String60()
        {
            return Cache[60] ?? Decode(60, 5699, 71);
        }

        public static string String61()
        {
            return Cache[61] ?? Decode(61, 5770, 162);
        }

        public static string String62()
        {
            // 180 bytes at 5932 = 5770 + 162.
            return Cache[62] ?? Decode(62, 5932, 180);
        }

        public static string String63()
        {
            return Cache[63] ?? Decode(63, 6112, 69);
        }

        public static string String64()
        {
            return Cache[64] ?? Decode(64, 6181, 160);
        }

        public static string String65()
        {
            return Cache[65] ?? Decode(65, 6341, 117);
        }

        public static string String66()
        {
            return Cache[66] ?? Decode(66, 6458, 86);
        }

        public static string String67()
        {
            return Cache[67] ?? Decode(67, 6544, 77);
        }

        public static string String68()
        {
            return Cache[68] ?? Decode(68, 6621, 55);
        }

        public static string String69()
        {
            return Cache[69] ?? Decode(69, 6676, 94);
        }

        public static string String70()
        {
            // 119 bytes at 6770, the same length as String58's and String73's slices, which sit at
            // 5398 and 7086.
            return Cache[70] ?? Decode(70, 6770, 119);
        }

        public static string String71()
        {
            return Cache[71] ?? Decode(71, 6889, 111);
        }

        public static string String72()
        {
            return Cache[72] ?? Decode(72, 7000, 86);
        }

        public static string String73()
        {
            return Cache[73] ?? Decode(73, 7086, 119);
        }

        public static string String74()
        {
            return Cache[74] ?? Decode(74, 7205, 103);
        }

        public static string String75()
        {
            return Cache[75] ?? Decode(75, 7308, 101);
        }

        public static string String76()
        {
            // A zero-length slice. GetString with count 0 returns a string with no characters, and
            // that result is non-null, so it is cached like any other and Decode runs at most once
            // for slot 76 in a single-threaded run.
            return Cache[76] ?? Decode(76, 7409, 0);
        }

        public static string String77()
        {
            // Shares offset 7409 with String76 because a zero-length slice consumes no bytes.
            // Since 7409 + 0 = 7409, this 99-byte slice runs from 7409 through 7507.
            return Cache[77] ?? Decode(77, 7409, 99);
        }

        public static string String78()
        {
            // 148 bytes at 7508 = 7409 + 99.
            return Cache[78] ?? Decode(78, 7508, 148);
        }

        public static string String79()
        {
            return Cache[79] ?? Decode(79, 7656, 57);
        }

        public static string String80()
        {
            return Cache[80] ?? Decode(80, 7713, 72);
        }

        public static string String81()
        {
            return Cache[81] ?? Decode(81, 7785, 77);
        }

        public static string String82()
        {
            return Cache[82] ?? Decode(82, 7862, 34);
        }

        public static string String83()
        {
            return Cache[83] ?? Decode(83, 7896, 73);
        }

        public static string String84()
        {
            return Cache[84] ?? Decode(84, 7969, 84);
        }

        public static string String85()
        {
            // 146 bytes at 8053 (7969 + 84).
            return Cache[85] ?? Decode(85, 8053, 146);
        }

        public static string String86()
        {
            return Cache[86] ?? Decode(86, 8199, 38);
        }

        public static string String87()
        {
            return Cache[87] ?? Decode(87, 8237, 57);
        }

        public static string String88()
        {
            // 79 bytes at 8294 = 8237 + 57.
            return Cache[88] ?? Decode(88, 8294, 79);
        }

        public static string String89()
        {
            return Cache[89] ?? Decode(89, 8373, 96);
        }

        public static string String90()
        {
            return Cache[90] ?? Decode(90, 8469, 58);
        }

        public static string String91()
        {
            return Cache[91] ?? Decode(91, 8527, 81);
        }

        public static string String92()
        {
            return Cache[92] ?? Decode(92, 8608, 90);
        }

        public static string String93()
        {
            return Cache[93] ?? Decode(93, 8698, 82);
        }

        public static string String94()
        {
            return Cache[94] ?? Decode(94, 8780, 69);
        }

        public static string String95()
        {
            // 29 bytes at 8849 = 8780 + 69.
            return Cache[95] ?? Decode(95, 8849, 29);
        }

        public static string String96()
        {
            return Cache[96] ?? Decode(96, 8878, 12);
        }

        public static string String97()
        {
            return Cache[97] ?? Decode(97, 8890, 84);
        }

        public static string String98()
        {
            return Cache[98] ?? Decode(98, 8974, 85);
        }

        public static string String99()
        {
            // Seven bytes at 9059 = 8974 + 85.
            return Cache[99] ?? Decode(99, 9059, 7);
        }

        public static string String100()
        {
            return Cache[100] ?? Decode(100, 9066, 21);
        }

        public static string String101()
        {
            return Cache[101] ?? Decode(101, 9087, 20);
        }

        public static string String102()
        {
            return Cache[102] ?? Decode(102, 9107, 17);
        }

        public static string String103()
        {
            return Cache[103] ?? Decode(103, 9124, 44);
        }

        public static string String104()
        {
            // 181 bytes at 9168 = 9124 + 44, directly followed by four slices of 9 bytes each.
            return Cache[104] ?? Decode(104, 9168, 181);
        }

        public static string String105()
        {
            // String105 to String108 read 9 bytes each at 9349, 9358, 9367 and 9376, stepping by
            // exactly the length each time.
            return Cache[105] ?? Decode(105, 9349, 9);
        }

        public static string String106()
        {
            return Cache[106] ?? Decode(106, 9358, 9);
        }

        public static string String107()
        {
            return Cache[107] ?? Decode(107, 9367, 9);
        }

        public static string String108()
        {
            return Cache[108] ?? Decode(108, 9376, 9);
        }

        public static string String109()
        {
            // Ten bytes at 9385 = 9376 + 9, after the four 9-byte slices.
            return Cache[109] ?? Decode(109, 9385, 10);
        }

        public static string String110()
        {
            return Cache[110] ?? Decode(110, 9395, 11);
        }

        public static string String111()
        {
            return Cache[111] ?? Decode(111, 9406, 11);
        }

        public static string String112()
        {
            return Cache[112] ?? Decode(112, 9417, 8);
        }

        public static string String113()
        {
            return Cache[113] ?? Decode(113, 9425, 8);
        }

        public static string String114()
        {
            return Cache[114] ?? Decode(114, 9433, 5);
        }

        public static string String115()
        {
            return Cache[115] ?? Decode(115, 9438, 5);
        }

        public static string String116()
        {
            return Cache[116] ?? Decode(116, 9443, 7);
        }

        public static string String117()
        {
            // Four bytes at 9450; String118 reads the next four at 9454.
            return Cache[117] ?? Decode(117, 9450, 4);
        }

        public static string String118()
        {
            return Cache[118] ?? Decode(118, 9454, 4);
        }

        public static string String119()
        {
            return Cache[119] ?? Decode(119, 9458, 5);
        }

        public static string String120()
        {
            return Cache[120] ?? Decode(120, 9463, 4);
        }

        public static string String121()
        {
            // Three bytes at 9467 = 9463 + 4; String122 reads three more from 9470.
            return Cache[121] ?? Decode(121, 9467, 3);
        }

        public static string String122()
        {
            return Cache[122] ?? Decode(122, 9470, 3);
        }

        public static string String123()
        {
            // 25 bytes at 9473 = 9470 + 3.
            return Cache[123] ?? Decode(123, 9473, 25);
        }

        public static string String124()
        {
            return Cache[124] ?? Decode(124, 9498, 9);
        }

        public static string String125()
        {
            return Cache[125] ?? Decode(125, 9507, 15);
        }

        public static string String126()
        {
            return Cache[126] ?? Decode(126, 9522, 16);
        }

        public static string String127()
        {
            return Cache[127] ?? Decode(127, 9538, 18);
        }

        public static string String128()
        {
            return Cache[128] ?? Decode(128, 9556, 93);
        }

        public static string String129()
        {
            return Cache[129] ?? Decode(129, 9649, 66);
        }

        public static string String130()
        {
            return Cache[130] ?? Decode(130, 9715, 5);
        }

        public static string String131()
        {
            return Cache[131] ?? Decode(131, 9720, 9);
        }

        public static string String132()
        {
            return Cache[132] ?? Decode(132, 9729, 7);
        }

        public static string String133()
        {
            // 168 bytes at 9736 = 9729 + 7.
            return Cache[133] ?? Decode(133, 9736, 168);
        }

        public static string String134()
        {
            return Cache[134] ?? Decode(134, 9904, 138);
        }

        public static string String135()
        {
            // One byte at 10042 = 9904 + 138; String136 starts at 10043.
            return Cache[135] ?? Decode(135, 10042, 1);
        }

        public static string String136()
        {
            // The run String136 to String153 repeats the byte lengths of String105 to String122
            // (9, 9, 9, 9, 10, 11, 11, 8, 8, 5, 5, 7, 4, 4, 5, 4, 3, 3). Only the lengths match;
            // each slot is decoded from its own offset, here 10043.
            return Cache[136] ?? Decode(136, 10043, 9);
        }

        public static string String137()
        {
            return Cache[137] ?? Decode(137, 10052, 9);
        }

        public static string String138()
        {
            return Cache[138] ?? Decode(138, 10061, 9);
        }

        public static string String139()
        {
            return Cache[139] ?? Decode(139, 10070, 9);
        }

        public static string String140()
        {
            return Cache[140] ?? Decode(140, 10079, 10);
        }

        public static string String141()
        {
            return Cache[141] ?? Decode(141, 10089, 11);
        }

        public static string String142()
        {
            return Cache[142] ?? Decode(142, 10100, 11);
        }

        public static string String143()
        {
            return Cache[143] ?? Decode(143, 10111, 8);
        }

        public static string String144()
        {
            return Cache[144] ?? Decode(144, 10119, 8);
        }

        public static string String145()
        {
            return Cache[145] ?? Decode(145, 10127, 5);
        }

        public static string String146()
        {
            return Cache[146] ?? Decode(146, 10132, 5);
        }

        public static string String147()
        {
            return Cache[147] ?? Decode(147, 10137, 7);
        }

        public static string String148()
        {
            return Cache[148] ?? Decode(148, 10144, 4);
        }

        public static string String149()
        {
            return Cache[149] ?? Decode(149, 10148, 4);
        }

        public static string String150()
        {
            return Cache[150] ?? Decode(150, 10152, 5);
        }

        public static string String151()
        {
            return Cache[151] ?? Decode(151, 10157, 4);
        }

        public static string String152()
        {
            return Cache[152] ?? Decode(152, 10161, 3);
        }

        public static string String153()
        {
            return Cache[153] ?? Decode(153, 10164, 3);
        }

        public static string String154()
        {
            return Cache[154] ?? Decode(154, 10167, 7);
        }

        public static string String155()
        {
            return Cache[155] ?? Decode(155, 10174, 8);
        }

        public static string String156()
        {
            return Cache[156] ?? Decode(156, 10182, 6);
        }

        public static string String157()
        {
            // One byte at 10188, then String158 reads 22 bytes from 10189.
            return Cache[157] ?? Decode(157, 10188, 1);
        }

        public static string String158()
        {
            return Cache[158] ?? Decode(158, 10189, 22);
        }

        public static string String159()
        {
            return Cache[159] ?? Decode(159, 10211, 3);
        }

        public static string String160()
        {
            return Cache[160] ?? Decode(160, 10214, 3);
        }

        public static string String161()
        {
            return Cache[161] ?? Decode(161, 10217, 22);
        }

        public static string String162()
        {
            // 22 bytes at 10239. String161, String162 and String165 all read 22 bytes, each at its
            // own offset.
            return Cache[162] ?? Decode(162, 10239, 22);
        }

        public static string String163()
        {
            return Cache[163] ?? Decode(163, 10261, 27);
        }

        public static string String164()
        {
            return Cache[164] ?? Decode(164, 10288, 14);
        }

        public static string String165()
        {
            return Cache[165] ?? Decode(165, 10302, 22);
        }

        public static string String166()
        {
            return Cache[166] ?? Decode(166, 10324, 78);
        }

        public static string String167()
        {
            return Cache[167] ?? Decode(167, 10402, 61);
        }

        public static string String168()
        {
            return Cache[168] ?? Decode(168, 10463, 63);
        }

        public static string String169()
        {
            return Cache[169] ?? Decode(169, 10526, 85);
        }

        public static string String170()
        {
            // Nine bytes at 10611 = 10526 + 85.
            return Cache[170] ?? Decode(170, 10611, 9);
        }

        public static string String171()
        {
            return Cache[171] ?? Decode(171, 10620, 12);
        }

        public static string String172()
        {
            return Cache[172] ?? Decode(172, 10632, 51);
        }

        public static string String173()
        {
            return Cache[173] ?? Decode(173, 10683, 53);
        }

        public static string String174()
        {
            return Cache[174] ?? Decode(174, 10736, 72);
        }

        public static string String175()
        {
            return Cache[175] ?? Decode(175, 10808, 4);
        }

        public static string String176()
        {
            return Cache[176] ?? Decode(176, 10812, 7);
        }

        public static string String177()
        {
            return Cache[177] ?? Decode(177, 10819, 23);
        }

        public static string String178()
        {
            // One byte at 10842 = 10819 + 23.
            return Cache[178] ?? Decode(178, 10842, 1);
        }

        public static string String179()
        {
            return Cache[179] ?? Decode(179, 10843, 15);
        }

        public static string String180()
        {
            return Cache[180] ?? Decode(180, 10858, 18);
        }

        public static string String181()
        {
            return Cache[181] ?? Decode(181, 10876, 15);
        }

        public static string String182()
        {
            return Cache[182] ?? Decode(182, 10891, 18);
        }

        public static string String183()
        {
            return Cache[183] ?? Decode(183, 10909, 60);
        }

        public static string String184()
        {
            return Cache[184] ?? Decode(184, 10969, 34);
        }

        public static string String185()
        {
            return Cache[185] ?? Decode(185, 11003, 60);
        }

        public static string String186()
        {
            // 176 bytes at 11063 = 11003 + 60.
            return Cache[186] ?? Decode(186, 11063, 176);
        }

        public static string String187()
        {
            // Two bytes at 11239, then String188 reads four from 11241.
            return Cache[187] ?? Decode(187, 11239, 2);
        }

        public static string String188()
        {
            return Cache[188] ?? Decode(188, 11241, 4);
        }

        public static string String189()
        {
            return Cache[189] ?? Decode(189, 11245, 66);
        }

        public static string String190()
        {
            return Cache[190] ?? Decode(190, 11311, 64);
        }

        public static string String191()
        {
            return Cache[191] ?? Decode(191, 11375, 39);
        }

        public static string String192()
        {
            return Cache[192] ?? Decode(192, 11414, 77);
        }

        public static string String193()
        {
            return Cache[193] ?? Decode(193, 11491, 38);
        }

        public static string String194()
        {
            return Cache[194] ?? Decode(194, 11529, 49);
        }

        public static string String195()
        {
            // 169 bytes at 11578 = 11529 + 49.
            return Cache[195] ?? Decode(195, 11578, 169);
        }

        public static string String196()
        {
            return Cache[196] ?? Decode(196, 11747, 83);
        }

        public static string String197()
        {
            return Cache[197] ?? Decode(197, 11830, 2);
        }

        public static string String198()
        {
            return Cache[198] ?? Decode(198, 11832, 67);
        }

        public static string String199()
        {
            return Cache[199] ?? Decode(199, 11899, 104);
        }

        public static string String200()
        {
            return Cache[200] ?? Decode(200, 12003, 100);
        }

        public static string String201()
        {
            return Cache[201] ?? Decode(201, 12103, 11);
        }

        public static string String202()
        {
            return Cache[202] ?? Decode(202, 12114, 12);
        }

        public static string String203()
        {
            return Cache[203] ?? Decode(203, 12126, 43);
        }

        public static string String204()
        {
            return Cache[204] ?? Decode(204, 12169, 46);
        }

        public static string String205()
        {
            // Six bytes at 12215 = 12169 + 46.
            return Cache[205] ?? Decode(205, 12215, 6);
        }

        public static string String206()
        {
            return Cache[206] ?? Decode(206, 12221, 7);
        }

        public static string String207()
        {
            return Cache[207] ?? Decode(207, 12228, 7);
        }

        public static string String208()
        {
            return Cache[208] ?? Decode(208, 12235, 2);
        }

        public static string String209()
        {
            // String209, String210 and String211 each read one byte, at 12237, 12238 and 12239.
            // String208's two bytes end at 12235 + 2 = 12237.
            return Cache[209] ?? Decode(209, 12237, 1);
        }

        public static string String210()
        {
            return Cache[210] ?? Decode(210, 12238, 1);
        }

        public static string String211()
        {
            return Cache[211] ?? Decode(211, 12239, 1);
        }

        public static string String212()
        {
            return Cache[212] ?? Decode(212, 12240, 28);
        }

        public static string String213()
        {
            return Cache[213] ?? Decode(213, 12268, 19);
        }

        public static string String214()
        {
            return Cache[214] ?? Decode(214, 12287, 9);
        }

        public static string String215()
        {
            return Cache[215] ?? Decode(215, 12296, 41);
        }

        public static string String216()
        {
            return Cache[216] ?? Decode(216, 12337, 26);
        }

        public static string String217()
        {
            // 92 bytes at 12363 = 12337 + 26.
            return Cache[217] ?? Decode(217, 12363, 92);
        }

        public static string String218()
        {
            return Cache[218] ?? Decode(218, 12455, 78);
        }

        public static string String219()
        {
            return Cache[219] ?? Decode(219, 12533, 47);
        }

        public static string String220()
        {
            return Cache[220] ?? Decode(220, 12580, 19);
        }

        public static string String221()
        {
            return Cache[221] ?? Decode(221, 12599, 15);
        }

        public static string String222()
        {
            return Cache[222] ?? Decode(222, 12614, 37);
        }

        public static string String223()
        {
            return Cache[223] ?? Decode(223, 12651, 26);
        }

        public static string String224()
        {
            return Cache[224] ?? Decode(224, 12677, 46);
        }

        public static string String225()
        {
            return Cache[225] ?? Decode(225, 12723, 8);
        }

        public static string String226()
        {
            return Cache[226] ?? Decode(226, 12731, 11);
        }

        public static string String227()
        {
            return Cache[227] ?? Decode(227, 12742, 62);
        }

        public static string String228()
        {
            return Cache[228] ?? Decode(228, 12804, 11);
        }

        public static string String229()
        {
            return Cache[229] ?? Decode(229, 12815, 4);
        }

        public static string String230()
        {
            return Cache[230] ?? Decode(230, 12819, 53);
        }

        public static string String231()
        {
            return Cache[231] ?? Decode(231, 12872, 49);
        }

        public static string String232()
        {
            return Cache[232] ?? Decode(232, 12921, 10);
        }

        public static string String233()
        {
            return Cache[233] ?? Decode(233, 12931, 16);
        }

        public static string String234()
        {
            return Cache[234] ?? Decode(234, 12947, 16);
        }

        public static string String235()
        {
            return Cache[235] ?? Decode(235, 12963, 5);
        }

        public static string String236()
        {
            return Cache[236] ?? Decode(236, 12968, 7);
        }

        public static string String237()
        {
            return Cache[237] ?? Decode(237, 12975, 12);
        }

        public static string String238()
        {
            // 136 bytes at 12987 = 12975 + 12, followed by a one-byte slice.
            return Cache[238] ?? Decode(238, 12987, 136);
        }

        public static string String239()
        {
            // One byte at 13123 = 12987 + 136.
            return Cache[239] ?? Decode(239, 13123, 1);
        }

        public static string String240()
        {
            return Cache[240] ?? Decode(240, 13124, 44);
        }

        public static string String241()
        {
            return Cache[241] ?? Decode(241, 13168, 4);
        }

        public static string String242()
        {
            return Cache[242] ?? Decode(242, 13172, 36);
        }

        public static string String243()
        {
            // 73 bytes at 13208 = 13172 + 36.
            return Cache[243] ?? Decode(243, 13208, 73);
        }

        public static string String244()
        {
            return Cache[244] ?? Decode(244, 13281, 31);
        }

        public static string String245()
        {
            return Cache[245] ?? Decode(245, 13312, 11);
        }

        public static string String246()
        {
            return Cache[246] ?? Decode(246, 13323, 80);
        }

        public static string String247()
        {
            return Cache[247] ?? Decode(247, 13403, 7);
        }

        public static string String248()
        {
            return Cache[248] ?? Decode(248, 13410, 5);
        }

        public static string String249()
        {
            return Cache[249] ?? Decode(249, 13415, 17);
        }

        public static string String250()
        {
            return Cache[250] ?? Decode(250, 13432, 9);
        }

        public static string String251()
        {
            return Cache[251] ?? Decode(251, 13441, 17);
        }

        public static string String252()
        {
            return Cache[252] ?? Decode(252, 13458, 22);
        }

        public static string String253()
        {
            return Cache[253] ?? Decode(253, 13480, 78);
        }

        public static string String254()
        {
            return Cache[254] ?? Decode(254, 13558, 66);
        }

        public static string String255()
        {
            return Cache[255] ?? Decode(255, 13624, 40);
        }

        public static string String256()
        {
            return Cache[256] ?? Decode(256, 13664, 34);
        }

        public static string String257()
        {
            return Cache[257] ?? Decode(257, 13698, 57);
        }

        public static string String258()
        {
            return Cache[258] ?? Decode(258, 13755, 68);
        }

        public static string String259()
        {
            return Cache[259] ?? Decode(259, 13823, 37);
        }

        public static string String260()
        {
            return Cache[260] ?? Decode(260, 13860, 71);
        }

        public static string String261()
        {
            return Cache[261] ?? Decode(261, 13931, 61);
        }

        public static string String262()
        {
            return Cache[262] ?? Decode(262, 13992, 101);
        }

        public static string String263()
        {
            // 165 bytes at 14093 = 13992 + 101.
            return Cache[263] ?? Decode(263, 14093, 165);
        }

        public static string String264()
        {
            return Cache[264] ?? Decode(264, 14258, 49);
        }

        public static string String265()
        {
            return Cache[265] ?? Decode(265, 14307, 88);
        }

        public static string String266()
        {
            return Cache[266] ?? Decode(266, 14395, 56);
        }

        public static string String267()
        {
            return Cache[267] ?? Decode(267, 14451, 160);
        }

        public static string String268()
        {
            return Cache[268] ?? Decode(268, 14611, 17);
        }

        public static string String269()
        {
            return Cache[269] ?? Decode(269, 14628, 79);
        }

        public static string String270()
        {
            return Cache[270] ?? Decode(270, 14707, 24);
        }

        public static string String271()
        {
            return Cache[271] ?? Decode(271, 14731, 46);
        }

        public static string String272()
        {
            return Cache[272] ?? Decode(272, 14777, 68);
        }

        public static string String273()
        {
            return Cache[273] ?? Decode(273, 14845, 29);
        }

        public static string String274()
        {
            return Cache[274] ?? Decode(274, 14874, 48);
        }

        public static string String275()
        {
            return Cache[275] ?? Decode(275, 14922, 26);
        }

        public static string String276()
        {
            return Cache[276] ?? Decode(276, 14948, 98);
        }

        public static string String277()
        {
            // 101 bytes at 15046 = 14948 + 98.
            return Cache[277] ?? Decode(277, 15046, 101);
        }

        public static string String278()
        {
            return Cache[278] ?? Decode(278, 15147, 14);
        }

        public static string String279()
        {
            return Cache[279] ?? Decode(279, 15161, 84);
        }

        public static string String280()
        {
            return Cache[280] ?? Decode(280, 15245, 86);
        }

        public static string String281()
        {
            return Cache[281] ?? Decode(281, 15331, 71);
        }

        public static string String282()
        {
            return Cache[282] ?? Decode(282, 15402, 25);
        }

        public static string String283()
        {
            return Cache[283] ?? Decode(283, 15427, 82);
        }

        public static string String284()
        {
            return Cache[284] ?? Decode(284, 15509, 88);
        }

        public static string String285()
        {
            return Cache[285] ?? Decode(285, 15597, 31);
        }

        public static string String286()
        {
            return Cache[286] ?? Decode(286, 15628, 48);
        }

        public static string String287()
        {
            return Cache[287] ?? Decode(287, 15676, 40);
        }

        public static string String288()
        {
            return Cache[288] ?? Decode(288, 15716, 19);
        }

        public static string String289()
        {
            return Cache[289] ?? Decode(289, 15735, 9);
        }

        public static string String290()
        {
            return Cache[290] ?? Decode(290, 15744, 36);
        }

        public static string String291()
        {
            return Cache[291] ?? Decode(291, 15780, 6);
        }

        public static string String292()
        {
            return Cache[292] ?? Decode(292, 15786, 9);
        }

        public static string String293()
        {
            return Cache[293] ?? Decode(293, 15795, 10);
        }

        public static string String294()
        {
            return Cache[294] ?? Decode(294, 15805, 99);
        }

        public static string String295()
        {
            return Cache[295] ?? Decode(295, 15904, 75);
        }

        public static string String296()
        {
            return Cache[296] ?? Decode(296, 15979, 97);
        }

        public static string String297()
        {
            // 205 bytes at 16076 = 15979 + 97, the start of a stretch of long slices of 205, 173,
            // 252 and 174 bytes.
            return Cache[297] ?? Decode(297, 16076, 205);
        }

        public static string String298()
        {
            return Cache[298] ?? Decode(298, 16281, 173);
        }

        public static string String299()
        {
            // 252 bytes at 16454 = 16281 + 173, ending at 16705.
            return Cache[299] ?? Decode(299, 16454, 252);
        }

        public static string String300()
        {
            return Cache[300] ?? Decode(300, 16706, 174);
        }

        public static string String301()
        {
            return Cache[301] ?? Decode(301, 16880, 85);
        }

        public static string String302()
        {
            return Cache[302] ?? Decode(302, 16965, 75);
        }

        public static string String303()
        {
            return Cache[303] ?? Decode(303, 17040, 147);
        }

        public static string String304()
        {
            return Cache[304] ?? Decode(304, 17187, 146);
        }

        public static string String305()
        {
            return Cache[305] ?? Decode(305, 17333, 76);
        }

        public static string String306()
        {
            // 97 bytes at 17409 = 17333 + 76.
            return Cache[306] ?? Decode(306, 17409, 97);
        }

        public static string String307()
        {
            return Cache[307] ?? Decode(307, 17506, 138);
        }

        public static string String308()
        {
            return Cache[308] ?? Decode(308, 17644, 106);
        }

        public static string String309()
        {
            return Cache[309] ?? Decode(309, 17750, 58);
        }

        public static string String310()
        {
            return Cache[310] ?? Decode(310, 17808, 80);
        }

        public static string String311()
        {
            return Cache[311] ?? Decode(311, 17888, 87);
        }

        public static string String312()
        {
            return Cache[312] ?? Decode(312, 17975, 86);
        }

        public static string String313()
        {
            return Cache[313] ?? Decode(313, 18061, 100);
        }

        public static string String314()
        {
            return Cache[314] ?? Decode(314, 18161, 52);
        }

        public static string String315()
        {
            return Cache[315] ?? Decode(315, 18213, 53);
        }

        public static string String316()
        {
            return Cache[316] ?? Decode(316, 18266, 34);
        }

        public static string String317()
        {
            return Cache[317] ?? Decode(317, 18300, 15);
        }

        public static string String318()
        {
            return Cache[318] ?? Decode(318, 18315, 35);
        }

        public static string String319()
        {
            return Cache[319] ?? Decode(319, 18350, 8);
        }

        public static string String320()
        {
            return Cache[320] ?? Decode(320, 18358, 47);
        }

        public static string String321()
        {
            return Cache[321] ?? Decode(321, 18405, 19);
        }

        public static string String322()
        {
            return Cache[322] ?? Decode(322, 18424, 46);
        }

        public static string String323()
        {
            return Cache[323] ?? Decode(323, 18470, 15);
        }

        public static string String324()
        {
            // 121 bytes at 18485 = 18470 + 15.
            return Cache[324] ?? Decode(324, 18485, 121);
        }

        public static string String325()
        {
            return Cache[325] ?? Decode(325, 18606, 3);
        }

        public static string String326()
        {
            return Cache[326] ?? Decode(326, 18609, 112);
        }

        public static string String327()
        {
            return Cache[327] ?? Decode(327, 18721, 80);
        }

        public static string String328()
        {
            // 155 bytes at 18801 = 18721 + 80.
            return Cache[328] ?? Decode(328, 18801, 155);
        }

        public static string String329()
        {
            return Cache[329] ?? Decode(329, 18956, 59);
        }

        public static string String330()
        {
            return Cache[330] ?? Decode(330, 19015, 101);
        }

        public static string String331()
        {
            return Cache[331] ?? Decode(331, 19116, 126);
        }

        public static string String332()
        {
            // String332 to String365 are all between 1 and 8 bytes long. With slices this short,
            // an off-by-one offset shifts every following string by a byte and corrupts each of
            // them, not only the one edited.
            return Cache[332] ?? Decode(332, 19242, 2);
        }

        public static string String333()
        {
            return Cache[333] ?? Decode(333, 19244, 2);
        }

        public static string String334()
        {
            return Cache[334] ?? Decode(334, 19246, 2);
        }

        public static string String335()
        {
            return Cache[335] ?? Decode(335, 19248, 3);
        }

        public static string String336()
        {
            return Cache[336] ?? Decode(336, 19251, 3);
        }

        public static string String337()
        {
            return Cache[337] ?? Decode(337, 19254, 2);
        }

        public static string String338()
        {
            return Cache[338] ?? Decode(338, 19256, 2);
        }

        public static string String339()
        {
            return Cache[339] ?? Decode(339, 19258, 2);
        }

        public static string String340()
        {
            return Cache[340] ?? Decode(340, 19260, 2);
        }

        public static string String341()
        {
            return Cache[341] ?? Decode(341, 19262, 2);
        }

        public static string String342()
        {
            return Cache[342] ?? Decode(342, 19264, 2);
        }

        public static string String343()
        {
            // String343 to String345 read one byte each, at 19266, 19267 and 19268.
            return Cache[343] ?? Decode(343, 19266, 1);
        }

        public static string String344()
        {
            return Cache[344] ?? Decode(344, 19267, 1);
        }

        public static string String345()
        {
            return Cache[345] ?? Decode(345, 19268, 1);
        }

        public static string String346()
        {
            return Cache[346] ?? Decode(346, 19269, 2);
        }

        public static string String347()
        {
            return Cache[347] ?? Decode(347, 19271, 2);
        }

        public static string String348()
        {
            return Cache[348] ?? Decode(348, 19273, 2);
        }

        public static string String349()
        {
            return Cache[349] ?? Decode(349, 19275, 3);
        }

        public static string String350()
        {
            return Cache[350] ?? Decode(350, 19278, 3);
        }

        public static string String351()
        {
            // One-byte slices at 19281, 19282 and 19283 for String351 to String353.
            return Cache[351] ?? Decode(351, 19281, 1);
        }

        public static string String352()
        {
            return Cache[352] ?? Decode(352, 19282, 1);
        }

        public static string String353()
        {
            return Cache[353] ?? Decode(353, 19283, 1);
        }

        public static string String354()
        {
            return Cache[354] ?? Decode(354, 19284, 4);
        }

        public static string String355()
        {
            return Cache[355] ?? Decode(355, 19288, 4);
        }

        public static string String356()
        {
            return Cache[356] ?? Decode(356, 19292, 4);
        }

        public static string String357()
        {
            return Cache[357] ?? Decode(357, 19296, 5);
        }

        public static string String358()
        {
            return Cache[358] ?? Decode(358, 19301, 5);
        }

        public static string String359()
        {
            return Cache[359] ?? Decode(359, 19306, 5);
        }

        public static string String360()
        {
            return Cache[360] ?? Decode(360, 19311, 5);
        }

        public static string String361()
        {
            return Cache[361] ?? Decode(361, 19316, 5);
        }

        public static string String362()
        {
            return Cache[362] ?? Decode(362, 19321, 4);
        }

        public static string String363()
        {
            return Cache[363] ?? Decode(363, 19325, 5);
        }

        public static string String364()
        {
            return Cache[364] ?? Decode(364, 19330, 6);
        }

        public static string String365()
        {
            return Cache[365] ?? Decode(365, 19336, 8);
        }

        public static string String366()
        {
            // 63 bytes at 19344 = 19336 + 8, the last slice longer than 9 bytes.
            return Cache[366] ?? Decode(366, 19344, 63);
        }

        public static string String367()
        {
            return Cache[367] ?? Decode(367, 19407, 8);
        }

        public static string String368()
        {
            // The last slot is 368, so Cache needs at least 369 entries. This slice ends at 19415
            // + 9 = 19424, the minimum Data length for every accessor to decode without throwing.
            return Cache[368] ?? Decode(368, 19415, 9);
        }

        /// <summary>
        /// Decodes one slice and records it. The caller must pass the slot that belongs to this
        /// offset and length: a mismatched index would file the text under another accessor's slot,
        /// and that accessor would then return it without decoding its own bytes. Being private, it
        /// is reached only through the accessors, each of which passes constant arguments.
        /// </summary>
        private static string Decode(int index, int offset, int length)
        {
            // Encoding.UTF8 turns invalid or cut-off byte sequences into the U+FFFD replacement
            // character rather than throwing. So a slice whose boundary splits a multi-byte
            // character still decodes, but with altered text. A negative offset or length, or
            // offset + length beyond Data.Length, throws ArgumentOutOfRangeException before the
            // slot is touched.
            string text = System.Text.Encoding.UTF8.GetString(Data, offset, length);
            // Storing before returning is what lets the accessor's ?? skip this method next time.
            // There is no lock, so two threads that both found the slot null both decode and both
            // write. The strings are equal in content and the later write stays in the slot, but
            // the two callers may hold different instances, so comparing results by reference is
            // not reliable.
            Cache[index] = text;
            // Returns the same reference just stored, so in a single-threaded run the first caller
            // and later callers share one instance.
            return text;
        }
    }
}
