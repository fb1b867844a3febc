/*
 * Turns integer indices into text stored back to back in one UTF-8 byte block, decoding each piece
 * only the first time it is asked for. Each GetTextN getter checks slot N of the Strings array. If
 * the slot is empty, it passes its index, a byte offset and a byte count to DecodeString.
 * DecodeString decodes that slice of Utf8Data, stores the text in the same slot and returns it.
 * The slices for indices 0 to 368 run without gaps from byte 0 to byte 18478, so both arrays must
 * be assigned, and be large enough, before any getter runs.
 */
using System.Runtime.InteropServices;

namespace App.Strings
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal partial class StringCache
    {
        /// <summary>
        /// Holds the encoded bytes of every entry end to end, with no separators or length
        /// prefixes. The boundaries exist only as the offset and length pairs written into the
        /// getters. The highest slice, GetText368 at offset 18314 with 164 bytes, ends at 18478.
        /// The array therefore needs at least 18478 bytes, or GetString throws
        /// ArgumentOutOfRangeException on that call. A null array makes the first cache miss throw
        /// ArgumentNullException.
        /// </summary>
        internal static byte[] Utf8Data;

        /// <summary>
        /// Per-index cache of decoded text, where a null slot means "not decoded yet". GetTextN
        /// reads and writes only slot N, so the array needs at least 369 elements for indices 0 to
        /// 368. Setting a slot back to null makes the next call decode it again. Putting other text
        /// in a slot makes its getter return that text without reading Utf8Data at all.
        /// </summary>
        internal static string[] Strings;

        /// <summary>
        /// Shared slow path for the getters. It decodes the byte range from offset up to offset +
        /// length, records the result at index and returns it, so the caller's ?? expression yields
        /// the new string directly. It does not look at the slot first; callers reach it only after
        /// reading null there.
        /// </summary>
        private static string DecodeString(int index, int offset, int length)
        {
            // Length counts bytes, not characters, so the string can be shorter than the slice. A
            // three-byte UTF-8 sequence becomes one char, and a four-byte sequence becomes two.
            // Because each byte yields at most one char, the string's length never exceeds the
            // byte count. A slice that cuts a multi-byte sequence in half decodes the broken
            // pieces as U+FFFD, since Encoding.UTF8 replaces invalid input instead of throwing.
            var text = System.Text.Encoding.UTF8.GetString(Utf8Data, offset, length);
            // Storing before returning is what makes later calls cheap, because the getter's next
            // read of this slot is non-null and skips decoding. If two threads miss the same slot
            // at once, both decode the same bytes and both write. The slot keeps whichever
            // equal-content string was written last.
            Strings[index] = text;
            // Returns the reference just stored, so the first caller gets the same object that
            // later cache hits will read, unless another thread replaced the slot in between.
            return text;
        }

        /// <summary>
        /// Slot 0 starts the block: 26 bytes from offset 0 cover bytes 0 through 25. Its end, 0 +
        /// 26 = 26, is exactly the offset GetText1 uses, and the same pattern holds all the way up
        /// to GetText368.
        /// </summary>
        public static string GetText0()
        {
            // The null-coalescing operator is the whole cache check. A filled slot is returned
            // with no decoding and no access to Utf8Data. A null slot falls through to
            // DecodeString, and its return value becomes the result.
            return Strings[0] ?? DecodeString(0, 0, 26);
        }

        public static string GetText1()
        {
            // Covers bytes 26 through 90, since 26 + 65 = 91, which is the offset GetText2 starts
            // at.
            return Strings[1] ?? DecodeString(1, 26, 65);
        }

        public static string GetText2()
        {
            return Strings[2] ?? DecodeString(2, 91, 6);
        }

        public static string GetText3()
        {
            // Starts right after GetText2's six bytes (91 + 6 = 97) and runs 13 bytes to 109. The
            // next slice starts at 110.
            return Strings[3] ?? DecodeString(3, 97, 13);
        }

        public static string GetText4()
        {
            return Strings[4] ?? DecodeString(4, 110, 5);
        }

        public static string GetText5()
        {
            // A 96-byte slice from 115 to 210. The first call pays for decoding all 96 bytes;
            // every later call is a single array read.
            return Strings[5] ?? DecodeString(5, 115, 96);
        }

        public static string GetText6()
        {
            return Strings[6] ?? DecodeString(6, 211, 86);
        }

        public static string GetText7()
        {
            // Same 86-byte length as GetText6 but different bytes. GetText6 covers 211 to 296,
            // this getter covers 297 to 382, and 297 + 86 = 383 is where GetText8 begins. Equal
            // lengths never mean shared bytes here.
            return Strings[7] ?? DecodeString(7, 297, 86);
        }

        /// <summary>
        /// Offsets are absolute positions, not relative ones. If the bytes for slot 8 grew from 189
        /// to 190, GetText9 would have to move from 572 to 573, and every later offset through
        /// GetText368's 18314 would shift by one as well. Otherwise each of them would decode a
        /// misaligned slice.
        /// </summary>
        public static string GetText8()
        {
            return Strings[8] ?? DecodeString(8, 383, 189);
        }

        public static string GetText9()
        {
            return Strings[9] ?? DecodeString(9, 572, 111);
        }

        public static string GetText10()
        {
            // A 3-byte slice (683 to 685). Its string has between one and three characters,
            // depending on how the bytes group into UTF-8 sequences.
            return Strings[10] ?? DecodeString(10, 683, 3);
        }

        public static string GetText11()
        {
            // 209 bytes from 686, ending at 894. GetText12 then starts at 895.
            return Strings[11] ?? DecodeString(11, 686, 209);
        }

        public static string GetText12()
        {
            return Strings[12] ?? DecodeString(12, 895, 3);
        }

        public static string GetText13()
        {
            return Strings[13] ?? DecodeString(13, 898, 117);
        }

        public static string GetText14()
        {
            return Strings[14] ?? DecodeString(14, 1015, 109);
        }

        public static string GetText15()
        {
            return Strings[15] ?? DecodeString(15, 1124, 113);
        }

        public static string GetText16()
        {
            return Strings[16] ?? DecodeString(16, 1237, 52);
        }

        public static string GetText17()
        {
            return Strings[17] ?? DecodeString(17, 1289, 85);
        }

        public static string GetText18()
        {
            return Strings[18] ?? DecodeString(18, 1374, 27);
        }

        public static string GetText19()
        {
            return Strings[19] ?? DecodeString(19, 1401, 32);
        }

        public static string GetText20()
        {
            return Strings[20] ?? DecodeString(20, 1433, 28);
        }

        public static string GetText21()
        {
            return Strings[21] ?? DecodeString(21, 1461, 3);
        }

        public static string GetText22()
        {
            return Strings[22] ?? DecodeString(22, 1464, 4);
        }

        public static string GetText23()
        {
            return Strings[23] ?? DecodeString(23, 1468, 5);
        }

        public static string GetText24()
        {
            return Strings[24] ?? DecodeString(24, 1473, 6);
        }

        public static string GetText25()
        {
            return Strings[25] ?? DecodeString(25, 1479, 4);
        }

        public static string GetText26()
        {
            return Strings[26] ?? DecodeString(26, 1483, 3);
        }

        public static string GetText27()
        {
            return Strings[27] ?? DecodeString(27, 1486, 16);
        }

        public static string GetText28()
        {
            return Strings[28] ?? DecodeString(28, 1502, 6);
        }

        public static string GetText29()
        {
            return Strings[29] ?? DecodeString(29, 1508, 8);
        }

        public static string GetText30()
        {
            return Strings[30] ?? DecodeString(30, 1516, 9);
        }

        public static string GetText31()
        {
            // A one-byte slice at 1525. If that byte is below 0x80, it decodes to exactly one
            // character. Any other lone byte is an incomplete UTF-8 sequence and decodes to a
            // single U+FFFD.
            return Strings[31] ?? DecodeString(31, 1525, 1);
        }

        public static string GetText32()
        {
            return Strings[32] ?? DecodeString(32, 1526, 9);
        }

        public static string GetText33()
        {
            return Strings[33] ?? DecodeString(33, 1535, 9);
        }

        public static string GetText34()
        {
            return Strings[34] ?? DecodeString(34, 1544, 8);
        }

        public static string GetText35()
        {
            return Strings[35] ?? DecodeString(35, 1552, 12);
        }

        public static string GetText36()
        {
            return Strings[36] ?? DecodeString(36, 1564, 12);
        }

        public static string GetText37()
        {
            // 25 bytes from 1576 to 1600. GetText38 then reads the three bytes 1601 to 1603.
            return Strings[37] ?? DecodeString(37, 1576, 25);
        }

        public static string GetText38()
        {
            return Strings[38] ?? DecodeString(38, 1601, 3);
        }

        public static string GetText39()
        {
            return Strings[39] ?? DecodeString(39, 1604, 13);
        }

        public static string GetText40()
        {
            return Strings[40] ?? DecodeString(40, 1617, 12);
        }

        public static string GetText41()
        {
            return Strings[41] ?? DecodeString(41, 1629, 13);
        }

        public static string GetText42()
        {
            return Strings[42] ?? DecodeString(42, 1642, 12);
        }

        public static string GetText43()
        {
            return Strings[43] ?? DecodeString(43, 1654, 4);
        }

        public static string GetText44()
        {
            return Strings[44] ?? DecodeString(44, 1658, 11);
        }

        public static string GetText45()
        {
            // Two bytes, 1669 and 1670. The result is one or two characters long, never more.
            return Strings[45] ?? DecodeString(45, 1669, 2);
        }

        public static string GetText46()
        {
            return Strings[46] ?? DecodeString(46, 1671, 10);
        }

        public static string GetText47()
        {
            // Another single-byte slice, at 1681. It sits between GetText46 (1671 plus 10 bytes)
            // and GetText48 (1682).
            return Strings[47] ?? DecodeString(47, 1681, 1);
        }

        public static string GetText48()
        {
            return Strings[48] ?? DecodeString(48, 1682, 5);
        }

        public static string GetText49()
        {
            // 96 bytes from 1687 to 1782, the same length as GetText5 but 1572 bytes further into
            // the block.
            return Strings[49] ?? DecodeString(49, 1687, 96);
        }

        public static string GetText50()
        {
            return Strings[50] ?? DecodeString(50, 1783, 90);
        }

        public static string GetText51()
        {
            return Strings[51] ?? DecodeString(51, 1873, 101);
        }

        public static string GetText52()
        {
            return Strings[52] ?? DecodeString(52, 1974, 91);
        }

        public static string GetText53()
        {
            return Strings[53] ?? DecodeString(53, 2065, 30);
        }

        public static string GetText54()
        {
            // 115 bytes from 2095, ending at 2209. GetText55 then picks up at 2210.
            return Strings[54] ?? DecodeString(54, 2095, 115);
        }

        public static string GetText55()
        {
            return Strings[55] ?? DecodeString(55, 2210, 108);
        }

        public static string GetText56()
        {
            return Strings[56] ?? DecodeString(56, 2318, 75);
        }

        public static string GetText57()
        {
            return Strings[57] ?? DecodeString(57, 2393, 6);
        }

        public static string GetText58()
        {
            return Strings[58] ?? DecodeString(58, 2399, 9);
        }

        public static string GetText59()
        {
            return Strings[59] ?? DecodeString(59, 2408, 11);
        }

        public static string GetText60()
        {
            return Strings[60] ?? DecodeString(60, 2419, 7);
        }

        public static string GetText61()
        {
            return Strings[61] ?? DecodeString(61, 2426, 10);
        }

        public static string GetText62()
        {
            return Strings[62] ?? DecodeString(62, 2436, 13);
        }

        public static string GetText63()
        {
            return Strings[63] ?? DecodeString(63, 2449, 13);
        }

        public static string GetText64()
        {
            return Strings[64] ?? DecodeString(64, 2462, 12);
        }

        public static string GetText65()
        {
            // One of two adjacent 2-byte slices. GetText65 covers 2474 and 2475, and GetText66
            // covers 2476 and 2477, so the two never overlap.
            return Strings[65] ?? DecodeString(65, 2474, 2);
        }

        public static string GetText66()
        {
            return Strings[66] ?? DecodeString(66, 2476, 2);
        }

        public static string GetText67()
        {
            return Strings[67] ?? DecodeString(67, 2478, 4);
        }

        public static string GetText68()
        {
            return Strings[68] ?? DecodeString(68, 2482, 5);
        }

        public static string GetText69()
        {
            return Strings[69] ?? DecodeString(69, 2487, 3);
        }

        public static string GetText70()
        {
            return Strings[70] ?? DecodeString(70, 2490, 8);
        }

        public static string GetText71()
        {
            return Strings[71] ?? DecodeString(71, 2498, 7);
        }

        public static string GetText72()
        {
            return Strings[72] ?? DecodeString(72, 2505, 6);
        }

        public static string GetText73()
        {
            // A single byte at 2511, between GetText72 (2505 plus 6) and GetText74 (2512).
            return Strings[73] ?? DecodeString(73, 2511, 1);
        }

        public static string GetText74()
        {
            return Strings[74] ?? DecodeString(74, 2512, 4);
        }

        public static string GetText75()
        {
            return Strings[75] ?? DecodeString(75, 2516, 89);
        }

        public static string GetText76()
        {
            return Strings[76] ?? DecodeString(76, 2605, 79);
        }

        public static string GetText77()
        {
            return Strings[77] ?? DecodeString(77, 2684, 79);
        }

        public static string GetText78()
        {
            // 199 bytes from 2763 to 2961. A change in this entry's byte length moves every offset
            // from GetText79's 2962 onward.
            return Strings[78] ?? DecodeString(78, 2763, 199);
        }

        public static string GetText79()
        {
            return Strings[79] ?? DecodeString(79, 2962, 104);
        }

        public static string GetText80()
        {
            // 201 bytes from 3066 to 3266. After 209 for GetText11, this is one of the longer
            // slices in the first half of the block.
            return Strings[80] ?? DecodeString(80, 3066, 201);
        }

        public static string GetText81()
        {
            return Strings[81] ?? DecodeString(81, 3267, 110);
        }

        public static string GetText82()
        {
            return Strings[82] ?? DecodeString(82, 3377, 100);
        }

        public static string GetText83()
        {
            return Strings[83] ?? DecodeString(83, 3477, 106);
        }

        public static string GetText84()
        {
            return Strings[84] ?? DecodeString(84, 3583, 45);
        }

        public static string GetText85()
        {
            return Strings[85] ?? DecodeString(85, 3628, 78);
        }

        public static string GetText86()
        {
            // 19 bytes from 3706, ending right where GetText87 starts (3706 + 19 = 3725).
            return Strings[86] ?? DecodeString(86, 3706, 19);
        }

        public static string GetText87()
        {
            return Strings[87] ?? DecodeString(87, 3725, 24);
        }

        public static string GetText88()
        {
            return Strings[88] ?? DecodeString(88, 3749, 20);
        }

        public static string GetText89()
        {
            return Strings[89] ?? DecodeString(89, 3769, 9);
        }

        public static string GetText90()
        {
            return Strings[90] ?? DecodeString(90, 3778, 10);
        }

        public static string GetText91()
        {
            return Strings[91] ?? DecodeString(91, 3788, 21);
        }

        public static string GetText92()
        {
            return Strings[92] ?? DecodeString(92, 3809, 19);
        }

        public static string GetText93()
        {
            return Strings[93] ?? DecodeString(93, 3828, 6);
        }

        public static string GetText94()
        {
            return Strings[94] ?? DecodeString(94, 3834, 83);
        }

        public static string GetText95()
        {
            return Strings[95] ?? DecodeString(95, 3917, 109);
        }

        public static string GetText96()
        {
            // 125 bytes from 4026 to 4150. GetText97 continues at 4151 for another 95 bytes.
            return Strings[96] ?? DecodeString(96, 4026, 125);
        }

        public static string GetText97()
        {
            return Strings[97] ?? DecodeString(97, 4151, 95);
        }

        public static string GetText98()
        {
            return Strings[98] ?? DecodeString(98, 4246, 4);
        }

        public static string GetText99()
        {
            // Start of three consecutive 3-byte slices. GetText99 takes 4250 to 4252, GetText100
            // takes 4253 to 4255, and GetText101 takes 4256 to 4258.
            return Strings[99] ?? DecodeString(99, 4250, 3);
        }

        public static string GetText100()
        {
            return Strings[100] ?? DecodeString(100, 4253, 3);
        }

        public static string GetText101()
        {
            return Strings[101] ?? DecodeString(101, 4256, 3);
        }

        public static string GetText102()
        {
            return Strings[102] ?? DecodeString(102, 4259, 89);
        }

        public static string GetText103()
        {
            return Strings[103] ?? DecodeString(103, 4348, 70);
        }

        public static string GetText104()
        {
            return Strings[104] ?? DecodeString(104, 4418, 7);
        }

        public static string GetText105()
        {
            return Strings[105] ?? DecodeString(105, 4425, 91);
        }

        public static string GetText106()
        {
            return Strings[106] ?? DecodeString(106, 4516, 83);
        }

        public static string GetText107()
        {
            return Strings[107] ?? DecodeString(107, 4599, 86);
        }

        public static string GetText108()
        {
            // 92 bytes from 4685 to 4776. Decoding happens once; the ?? returns the cached string
            // on every later call.
            return Strings[108] ?? DecodeString(108, 4685, 92);
        }

        public static string GetText109()
        {
            return Strings[109] ?? DecodeString(109, 4777, 73);
        }

        public static string GetText110()
        {
            return Strings[110] ?? DecodeString(110, 4850, 7);
        }

        public static string GetText111()
        {
            return Strings[111] ?? DecodeString(111, 4857, 94);
        }

        public static string GetText112()
        {
            return Strings[112] ?? DecodeString(112, 4951, 87);
        }

        public static string GetText113()
        {
            return Strings[113] ?? DecodeString(113, 5038, 90);
        }

        public static string GetText114()
        {
            return Strings[114] ?? DecodeString(114, 5128, 86);
        }

        public static string GetText115()
        {
            return Strings[115] ?? DecodeString(115, 5214, 93);
        }

        public static string GetText116()
        {
            // Six bytes at 5307 to 5312. This short slice sits between GetText115 (5214 plus 93
            // bytes) and GetText117 (5313 plus 90).
            return Strings[116] ?? DecodeString(116, 5307, 6);
        }

        public static string GetText117()
        {
            return Strings[117] ?? DecodeString(117, 5313, 90);
        }

        public static string GetText118()
        {
            return Strings[118] ?? DecodeString(118, 5403, 106);
        }

        public static string GetText119()
        {
            return Strings[119] ?? DecodeString(119, 5509, 109);
        }

        public static string GetText120()
        {
            return Strings[120] ?? DecodeString(120, 5618, 8);
        }

        public static string GetText121()
        {
            return Strings[121] ?? DecodeString(121, 5626, 92);
        }

        public static string GetText122()
        {
            return Strings[122] ?? DecodeString(122, 5718, 17);
        }

        public static string GetText123()
        {
            return Strings[123] ?? DecodeString(123, 5735, 2);
        }

        public static string GetText124()
        {
            return Strings[124] ?? DecodeString(124, 5737, 5);
        }

        public static string GetText125()
        {
            return Strings[125] ?? DecodeString(125, 5742, 10);
        }

        public static string GetText126()
        {
            return Strings[126] ?? DecodeString(126, 5752, 11);
        }

        public static string GetText127()
        {
            return Strings[127] ?? DecodeString(127, 5763, 16);
        }

        public static string GetText128()
        {
            return Strings[128] ?? DecodeString(128, 5779, 17);
        }

        public static string GetText129()
        {
            // 138 bytes from 5796 to 5933. GetText130 then starts at 5934.
            return Strings[129] ?? DecodeString(129, 5796, 138);
        }

        public static string GetText130()
        {
            return Strings[130] ?? DecodeString(130, 5934, 68);
        }

        public static string GetText131()
        {
            return Strings[131] ?? DecodeString(131, 6002, 85);
        }

        public static string GetText132()
        {
            return Strings[132] ?? DecodeString(132, 6087, 6);
        }

        public static string GetText133()
        {
            // 132 bytes from 6093. 6093 + 132 = 6225, which is GetText134's offset.
            return Strings[133] ?? DecodeString(133, 6093, 132);
        }

        public static string GetText134()
        {
            return Strings[134] ?? DecodeString(134, 6225, 112);
        }

        public static string GetText135()
        {
            return Strings[135] ?? DecodeString(135, 6337, 71);
        }

        public static string GetText136()
        {
            return Strings[136] ?? DecodeString(136, 6408, 70);
        }

        public static string GetText137()
        {
            return Strings[137] ?? DecodeString(137, 6478, 93);
        }

        public static string GetText138()
        {
            return Strings[138] ?? DecodeString(138, 6571, 55);
        }

        public static string GetText139()
        {
            return Strings[139] ?? DecodeString(139, 6626, 78);
        }

        public static string GetText140()
        {
            return Strings[140] ?? DecodeString(140, 6704, 71);
        }

        public static string GetText141()
        {
            return Strings[141] ?? DecodeString(141, 6775, 58);
        }

        public static string GetText142()
        {
            return Strings[142] ?? DecodeString(142, 6833, 96);
        }

        public static string GetText143()
        {
            // 15 bytes from 6929 to 6943. The slot fills on the first call and is read directly
            // afterwards.
            return Strings[143] ?? DecodeString(143, 6929, 15);
        }

        public static string GetText144()
        {
            return Strings[144] ?? DecodeString(144, 6944, 83);
        }

        public static string GetText145()
        {
            return Strings[145] ?? DecodeString(145, 7027, 94);
        }

        public static string GetText146()
        {
            return Strings[146] ?? DecodeString(146, 7121, 5);
        }

        public static string GetText147()
        {
            return Strings[147] ?? DecodeString(147, 7126, 4);
        }

        public static string GetText148()
        {
            // Three bytes from 7130 to 7132, the last of a short run: GetText146 has 5 bytes,
            // GetText147 has 4 and this one has 3.
            return Strings[148] ?? DecodeString(148, 7130, 3);
        }

        public static string GetText149()
        {
            return Strings[149] ?? DecodeString(149, 7133, 51);
        }

        public static string GetText150()
        {
            return Strings[150] ?? DecodeString(150, 7184, 79);
        }

        public static string GetText151()
        {
            return Strings[151] ?? DecodeString(151, 7263, 44);
        }

        public static string GetText152()
        {
            return Strings[152] ?? DecodeString(152, 7307, 5);
        }

        public static string GetText153()
        {
            return Strings[153] ?? DecodeString(153, 7312, 50);
        }

        public static string GetText154()
        {
            return Strings[154] ?? DecodeString(154, 7362, 4);
        }

        public static string GetText155()
        {
            return Strings[155] ?? DecodeString(155, 7366, 68);
        }

        public static string GetText156()
        {
            return Strings[156] ?? DecodeString(156, 7434, 92);
        }

        public static string GetText157()
        {
            // Seven bytes from 7526 to 7532. GetText158 and GetText159 then take three bytes each
            // up to 7538.
            return Strings[157] ?? DecodeString(157, 7526, 7);
        }

        public static string GetText158()
        {
            return Strings[158] ?? DecodeString(158, 7533, 3);
        }

        public static string GetText159()
        {
            return Strings[159] ?? DecodeString(159, 7536, 3);
        }

        public static string GetText160()
        {
            return Strings[160] ?? DecodeString(160, 7539, 26);
        }

        public static string GetText161()
        {
            return Strings[161] ?? DecodeString(161, 7565, 28);
        }

        public static string GetText162()
        {
            return Strings[162] ?? DecodeString(162, 7593, 16);
        }

        public static string GetText163()
        {
            return Strings[163] ?? DecodeString(163, 7609, 41);
        }

        public static string GetText164()
        {
            return Strings[164] ?? DecodeString(164, 7650, 79);
        }

        public static string GetText165()
        {
            return Strings[165] ?? DecodeString(165, 7729, 118);
        }

        public static string GetText166()
        {
            return Strings[166] ?? DecodeString(166, 7847, 62);
        }

        public static string GetText167()
        {
            // 39 bytes from 7909. 7909 + 39 = 7948, which is also the offset both GetText168 and
            // GetText169 use.
            return Strings[167] ?? DecodeString(167, 7909, 39);
        }

        /// <summary>
        /// A zero-length slice at 7948. GetString with a count of 0 returns an empty string, so no
        /// bytes are read, yet the call still throws ArgumentOutOfRangeException if Utf8Data is
        /// shorter than 7948 bytes.
        /// </summary>
        public static string GetText168()
        {
            // An empty string is non-null, so after the first call the ?? finds the slot filled
            // and never calls DecodeString for this index again.
            return Strings[168] ?? DecodeString(168, 7948, 0);
        }

        public static string GetText169()
        {
            // Shares offset 7948 with GetText168 because that slice is zero bytes long. This
            // getter alone covers bytes 7948 to 7951.
            return Strings[169] ?? DecodeString(169, 7948, 4);
        }

        public static string GetText170()
        {
            return Strings[170] ?? DecodeString(170, 7952, 10);
        }

        public static string GetText171()
        {
            // A single byte at 7962. The block's only run of two-byte slices follows it.
            return Strings[171] ?? DecodeString(171, 7962, 1);
        }

        public static string GetText172()
        {
            // First of eleven consecutive 2-byte slices, GetText172 through GetText182, starting
            // at 7963. The run contains one 3-byte pair, GetText175 and GetText176.
            return Strings[172] ?? DecodeString(172, 7963, 2);
        }

        public static string GetText173()
        {
            return Strings[173] ?? DecodeString(173, 7965, 2);
        }

        public static string GetText174()
        {
            return Strings[174] ?? DecodeString(174, 7967, 2);
        }

        public static string GetText175()
        {
            return Strings[175] ?? DecodeString(175, 7969, 3);
        }

        public static string GetText176()
        {
            return Strings[176] ?? DecodeString(176, 7972, 3);
        }

        public static string GetText177()
        {
            return Strings[177] ?? DecodeString(177, 7975, 2);
        }

        public static string GetText178()
        {
            return Strings[178] ?? DecodeString(178, 7977, 2);
        }

        public static string GetText179()
        {
            return Strings[179] ?? DecodeString(179, 7979, 2);
        }

        public static string GetText180()
        {
            return Strings[180] ?? DecodeString(180, 7981, 2);
        }

        public static string GetText181()
        {
            return Strings[181] ?? DecodeString(181, 7983, 2);
        }

        public static string GetText182()
        {
            // The last of that run, covering 7985 and 7986. It ends at 7987, where the 27-byte
            // GetText183 begins.
            return Strings[182] ?? DecodeString(182, 7985, 2);
        }

        public static string GetText183()
        {
            // 27 bytes from 7987 to 8013. GetText184's 26 bytes then run from 8014 to 8039.
            return Strings[183] ?? DecodeString(183, 7987, 27);
        }

        public static string GetText184()
        {
            return Strings[184] ?? DecodeString(184, 8014, 26);
        }

        public static string GetText185()
        {
            return Strings[185] ?? DecodeString(185, 8040, 13);
        }

        public static string GetText186()
        {
            return Strings[186] ?? DecodeString(186, 8053, 4);
        }

        public static string GetText187()
        {
            return Strings[187] ?? DecodeString(187, 8057, 4);
        }

        public static string GetText188()
        {
            return Strings[188] ?? DecodeString(188, 8061, 4);
        }

        public static string GetText189()
        {
            return Strings[189] ?? DecodeString(189, 8065, 5);
        }

        public static string GetText190()
        {
            return Strings[190] ?? DecodeString(190, 8070, 5);
        }

        public static string GetText191()
        {
            return Strings[191] ?? DecodeString(191, 8075, 2);
        }

        public static string GetText192()
        {
            return Strings[192] ?? DecodeString(192, 8077, 2);
        }

        public static string GetText193()
        {
            // Two bytes at 8079 and 8080, the third of three 2-byte slices starting at 8075.
            return Strings[193] ?? DecodeString(193, 8079, 2);
        }

        public static string GetText194()
        {
            return Strings[194] ?? DecodeString(194, 8081, 4);
        }

        public static string GetText195()
        {
            return Strings[195] ?? DecodeString(195, 8085, 5);
        }

        public static string GetText196()
        {
            return Strings[196] ?? DecodeString(196, 8090, 6);
        }

        public static string GetText197()
        {
            return Strings[197] ?? DecodeString(197, 8096, 7);
        }

        public static string GetText198()
        {
            return Strings[198] ?? DecodeString(198, 8103, 4);
        }

        public static string GetText199()
        {
            return Strings[199] ?? DecodeString(199, 8107, 8);
        }

        public static string GetText200()
        {
            // Eight bytes from 8115 to 8122, the middle of a run of 8- and 9-byte slices from
            // GetText199 to GetText203.
            return Strings[200] ?? DecodeString(200, 8115, 8);
        }

        public static string GetText201()
        {
            return Strings[201] ?? DecodeString(201, 8123, 9);
        }

        public static string GetText202()
        {
            return Strings[202] ?? DecodeString(202, 8132, 8);
        }

        public static string GetText203()
        {
            return Strings[203] ?? DecodeString(203, 8140, 8);
        }

        public static string GetText204()
        {
            return Strings[204] ?? DecodeString(204, 8148, 2);
        }

        public static string GetText205()
        {
            // 111 bytes from 8150 to 8260. This starts a stretch of long slices after a long run
            // of short ones.
            return Strings[205] ?? DecodeString(205, 8150, 111);
        }

        public static string GetText206()
        {
            // 146 bytes from 8261. 8261 + 146 = 8407, which is GetText207's offset.
            return Strings[206] ?? DecodeString(206, 8261, 146);
        }

        public static string GetText207()
        {
            return Strings[207] ?? DecodeString(207, 8407, 87);
        }

        public static string GetText208()
        {
            return Strings[208] ?? DecodeString(208, 8494, 77);
        }

        public static string GetText209()
        {
            return Strings[209] ?? DecodeString(209, 8571, 101);
        }

        public static string GetText210()
        {
            return Strings[210] ?? DecodeString(210, 8672, 53);
        }

        public static string GetText211()
        {
            // 135 bytes from 8725 to 8859. GetText212 then reads six bytes from 8860.
            return Strings[211] ?? DecodeString(211, 8725, 135);
        }

        public static string GetText212()
        {
            return Strings[212] ?? DecodeString(212, 8860, 6);
        }

        public static string GetText213()
        {
            return Strings[213] ?? DecodeString(213, 8866, 89);
        }

        public static string GetText214()
        {
            return Strings[214] ?? DecodeString(214, 8955, 79);
        }

        public static string GetText215()
        {
            return Strings[215] ?? DecodeString(215, 9034, 92);
        }

        public static string GetText216()
        {
            return Strings[216] ?? DecodeString(216, 9126, 48);
        }

        public static string GetText217()
        {
            return Strings[217] ?? DecodeString(217, 9174, 89);
        }

        public static string GetText218()
        {
            return Strings[218] ?? DecodeString(218, 9263, 85);
        }

        public static string GetText219()
        {
            return Strings[219] ?? DecodeString(219, 9348, 11);
        }

        public static string GetText220()
        {
            return Strings[220] ?? DecodeString(220, 9359, 5);
        }

        public static string GetText221()
        {
            return Strings[221] ?? DecodeString(221, 9364, 55);
        }

        public static string GetText222()
        {
            return Strings[222] ?? DecodeString(222, 9419, 8);
        }

        public static string GetText223()
        {
            // One of three 2-byte slices at 9427, 9429 and 9431 (GetText223 to GetText225). Each
            // covers only its own two bytes.
            return Strings[223] ?? DecodeString(223, 9427, 2);
        }

        public static string GetText224()
        {
            return Strings[224] ?? DecodeString(224, 9429, 2);
        }

        public static string GetText225()
        {
            return Strings[225] ?? DecodeString(225, 9431, 2);
        }

        public static string GetText226()
        {
            return Strings[226] ?? DecodeString(226, 9433, 8);
        }

        public static string GetText227()
        {
            return Strings[227] ?? DecodeString(227, 9441, 10);
        }

        public static string GetText228()
        {
            return Strings[228] ?? DecodeString(228, 9451, 9);
        }

        public static string GetText229()
        {
            return Strings[229] ?? DecodeString(229, 9460, 11);
        }

        public static string GetText230()
        {
            return Strings[230] ?? DecodeString(230, 9471, 11);
        }

        public static string GetText231()
        {
            // 65 bytes from 9482 to 9546. This begins a stretch of mid-sized slices that runs
            // through GetText239.
            return Strings[231] ?? DecodeString(231, 9482, 65);
        }

        public static string GetText232()
        {
            return Strings[232] ?? DecodeString(232, 9547, 18);
        }

        public static string GetText233()
        {
            return Strings[233] ?? DecodeString(233, 9565, 31);
        }

        public static string GetText234()
        {
            return Strings[234] ?? DecodeString(234, 9596, 41);
        }

        public static string GetText235()
        {
            return Strings[235] ?? DecodeString(235, 9637, 35);
        }

        public static string GetText236()
        {
            return Strings[236] ?? DecodeString(236, 9672, 45);
        }

        public static string GetText237()
        {
            return Strings[237] ?? DecodeString(237, 9717, 52);
        }

        public static string GetText238()
        {
            return Strings[238] ?? DecodeString(238, 9769, 50);
        }

        public static string GetText239()
        {
            return Strings[239] ?? DecodeString(239, 9819, 20);
        }

        public static string GetText240()
        {
            return Strings[240] ?? DecodeString(240, 9839, 3);
        }

        public static string GetText241()
        {
            return Strings[241] ?? DecodeString(241, 9842, 3);
        }

        public static string GetText242()
        {
            return Strings[242] ?? DecodeString(242, 9845, 3);
        }

        public static string GetText243()
        {
            // A single byte at 9848. It follows three 3-byte slices that start at 9839.
            return Strings[243] ?? DecodeString(243, 9848, 1);
        }

        public static string GetText244()
        {
            return Strings[244] ?? DecodeString(244, 9849, 10);
        }

        public static string GetText245()
        {
            return Strings[245] ?? DecodeString(245, 9859, 98);
        }

        public static string GetText246()
        {
            return Strings[246] ?? DecodeString(246, 9957, 39);
        }

        public static string GetText247()
        {
            // 101 bytes from 9996 to 10096. GetText248 then takes the three bytes 10097 to 10099.
            return Strings[247] ?? DecodeString(247, 9996, 101);
        }

        public static string GetText248()
        {
            return Strings[248] ?? DecodeString(248, 10097, 3);
        }

        public static string GetText249()
        {
            return Strings[249] ?? DecodeString(249, 10100, 125);
        }

        public static string GetText250()
        {
            return Strings[250] ?? DecodeString(250, 10225, 88);
        }

        public static string GetText251()
        {
            return Strings[251] ?? DecodeString(251, 10313, 104);
        }

        public static string GetText252()
        {
            // 160 bytes from 10417 to 10576, a long slice whose decoded string can still be as
            // short as 40 characters if it is built from four-byte sequences.
            return Strings[252] ?? DecodeString(252, 10417, 160);
        }

        public static string GetText253()
        {
            return Strings[253] ?? DecodeString(253, 10577, 97);
        }

        public static string GetText254()
        {
            return Strings[254] ?? DecodeString(254, 10674, 122);
        }

        public static string GetText255()
        {
            // Same 157-byte length as GetText256, but this getter covers 10796 to 10952 and
            // GetText256 covers 10953 to 11109.
            return Strings[255] ?? DecodeString(255, 10796, 157);
        }

        public static string GetText256()
        {
            // Ends at 11110 (10953 + 157), which is exactly where GetText257's 96 bytes begin.
            return Strings[256] ?? DecodeString(256, 10953, 157);
        }

        public static string GetText257()
        {
            return Strings[257] ?? DecodeString(257, 11110, 96);
        }

        public static string GetText258()
        {
            return Strings[258] ?? DecodeString(258, 11206, 12);
        }

        public static string GetText259()
        {
            return Strings[259] ?? DecodeString(259, 11218, 4);
        }

        public static string GetText260()
        {
            return Strings[260] ?? DecodeString(260, 11222, 4);
        }

        public static string GetText261()
        {
            return Strings[261] ?? DecodeString(261, 11226, 5);
        }

        public static string GetText262()
        {
            return Strings[262] ?? DecodeString(262, 11231, 82);
        }

        public static string GetText263()
        {
            return Strings[263] ?? DecodeString(263, 11313, 78);
        }

        public static string GetText264()
        {
            return Strings[264] ?? DecodeString(264, 11391, 58);
        }

        public static string GetText265()
        {
            return Strings[265] ?? DecodeString(265, 11449, 11);
        }

        public static string GetText266()
        {
            return Strings[266] ?? DecodeString(266, 11460, 32);
        }

        public static string GetText267()
        {
            return Strings[267] ?? DecodeString(267, 11492, 59);
        }

        public static string GetText268()
        {
            return Strings[268] ?? DecodeString(268, 11551, 57);
        }

        public static string GetText269()
        {
            return Strings[269] ?? DecodeString(269, 11608, 50);
        }

        public static string GetText270()
        {
            return Strings[270] ?? DecodeString(270, 11658, 12);
        }

        public static string GetText271()
        {
            return Strings[271] ?? DecodeString(271, 11670, 17);
        }

        public static string GetText272()
        {
            return Strings[272] ?? DecodeString(272, 11687, 37);
        }

        public static string GetText273()
        {
            // A single byte at 11724, between GetText272 (11687 plus 37) and GetText274 (11725).
            return Strings[273] ?? DecodeString(273, 11724, 1);
        }

        public static string GetText274()
        {
            return Strings[274] ?? DecodeString(274, 11725, 118);
        }

        public static string GetText275()
        {
            return Strings[275] ?? DecodeString(275, 11843, 114);
        }

        public static string GetText276()
        {
            return Strings[276] ?? DecodeString(276, 11957, 114);
        }

        public static string GetText277()
        {
            return Strings[277] ?? DecodeString(277, 12071, 139);
        }

        public static string GetText278()
        {
            // 216 bytes from 12210 to 12425, the second-longest slice after GetText284.
            return Strings[278] ?? DecodeString(278, 12210, 216);
        }

        public static string GetText279()
        {
            return Strings[279] ?? DecodeString(279, 12426, 82);
        }

        public static string GetText280()
        {
            return Strings[280] ?? DecodeString(280, 12508, 124);
        }

        public static string GetText281()
        {
            return Strings[281] ?? DecodeString(281, 12632, 81);
        }

        public static string GetText282()
        {
            return Strings[282] ?? DecodeString(282, 12713, 77);
        }

        public static string GetText283()
        {
            return Strings[283] ?? DecodeString(283, 12790, 91);
        }

        public static string GetText284()
        {
            // At 237 bytes, from 12881 to 13117, this is the longest slice in the table. 12881 +
            // 237 = 13118, which is GetText285's offset.
            return Strings[284] ?? DecodeString(284, 12881, 237);
        }

        public static string GetText285()
        {
            // Four bytes from 13118 to 13121, a short entry right after the longest one.
            return Strings[285] ?? DecodeString(285, 13118, 4);
        }

        public static string GetText286()
        {
            return Strings[286] ?? DecodeString(286, 13122, 156);
        }

        public static string GetText287()
        {
            return Strings[287] ?? DecodeString(287, 13278, 81);
        }

        public static string GetText288()
        {
            return Strings[288] ?? DecodeString(288, 13359, 91);
        }

        public static string GetText289()
        {
            return Strings[289] ?? DecodeString(289, 13450, 4);
        }

        public static string GetText290()
        {
            return Strings[290] ?? DecodeString(290, 13454, 73);
        }

        public static string GetText291()
        {
            return Strings[291] ?? DecodeString(291, 13527, 76);
        }

        public static string GetText292()
        {
            return Strings[292] ?? DecodeString(292, 13603, 96);
        }

        public static string GetText293()
        {
            return Strings[293] ?? DecodeString(293, 13699, 3);
        }

        public static string GetText294()
        {
            return Strings[294] ?? DecodeString(294, 13702, 111);
        }

        public static string GetText295()
        {
            // 12 bytes from 13813 to 13824. GetText296 then covers 69 bytes from 13825.
            return Strings[295] ?? DecodeString(295, 13813, 12);
        }

        public static string GetText296()
        {
            return Strings[296] ?? DecodeString(296, 13825, 69);
        }

        public static string GetText297()
        {
            return Strings[297] ?? DecodeString(297, 13894, 7);
        }

        public static string GetText298()
        {
            return Strings[298] ?? DecodeString(298, 13901, 12);
        }

        public static string GetText299()
        {
            return Strings[299] ?? DecodeString(299, 13913, 3);
        }

        public static string GetText300()
        {
            // 104 bytes from 13916 to 14019. Decoding cost is paid only on the first call for slot
            // 300.
            return Strings[300] ?? DecodeString(300, 13916, 104);
        }

        public static string GetText301()
        {
            return Strings[301] ?? DecodeString(301, 14020, 60);
        }

        public static string GetText302()
        {
            return Strings[302] ?? DecodeString(302, 14080, 4);
        }

        public static string GetText303()
        {
            return Strings[303] ?? DecodeString(303, 14084, 112);
        }

        public static string GetText304()
        {
            return Strings[304] ?? DecodeString(304, 14196, 16);
        }

        public static string GetText305()
        {
            return Strings[305] ?? DecodeString(305, 14212, 87);
        }

        public static string GetText306()
        {
            return Strings[306] ?? DecodeString(306, 14299, 17);
        }

        public static string GetText307()
        {
            return Strings[307] ?? DecodeString(307, 14316, 3);
        }

        public static string GetText308()
        {
            return Strings[308] ?? DecodeString(308, 14319, 109);
        }

        public static string GetText309()
        {
            return Strings[309] ?? DecodeString(309, 14428, 65);
        }

        public static string GetText310()
        {
            return Strings[310] ?? DecodeString(310, 14493, 36);
        }

        public static string GetText311()
        {
            return Strings[311] ?? DecodeString(311, 14529, 62);
        }

        public static string GetText312()
        {
            return Strings[312] ?? DecodeString(312, 14591, 99);
        }

        public static string GetText313()
        {
            return Strings[313] ?? DecodeString(313, 14690, 6);
        }

        public static string GetText314()
        {
            return Strings[314] ?? DecodeString(314, 14696, 120);
        }

        public static string GetText315()
        {
            return Strings[315] ?? DecodeString(315, 14816, 117);
        }

        public static string GetText316()
        {
            // 178 bytes from 14933 to 15110. GetText317 then starts at 15111.
            return Strings[316] ?? DecodeString(316, 14933, 178);
        }

        public static string GetText317()
        {
            return Strings[317] ?? DecodeString(317, 15111, 57);
        }

        public static string GetText318()
        {
            return Strings[318] ?? DecodeString(318, 15168, 15);
        }

        public static string GetText319()
        {
            return Strings[319] ?? DecodeString(319, 15183, 82);
        }

        public static string GetText320()
        {
            return Strings[320] ?? DecodeString(320, 15265, 94);
        }

        public static string GetText321()
        {
            return Strings[321] ?? DecodeString(321, 15359, 105);
        }

        public static string GetText322()
        {
            return Strings[322] ?? DecodeString(322, 15464, 90);
        }

        public static string GetText323()
        {
            return Strings[323] ?? DecodeString(323, 15554, 65);
        }

        public static string GetText324()
        {
            return Strings[324] ?? DecodeString(324, 15619, 75);
        }

        public static string GetText325()
        {
            return Strings[325] ?? DecodeString(325, 15694, 78);
        }

        public static string GetText326()
        {
            return Strings[326] ?? DecodeString(326, 15772, 14);
        }

        public static string GetText327()
        {
            return Strings[327] ?? DecodeString(327, 15786, 96);
        }

        public static string GetText328()
        {
            return Strings[328] ?? DecodeString(328, 15882, 107);
        }

        public static string GetText329()
        {
            return Strings[329] ?? DecodeString(329, 15989, 102);
        }

        public static string GetText330()
        {
            return Strings[330] ?? DecodeString(330, 16091, 113);
        }

        public static string GetText331()
        {
            return Strings[331] ?? DecodeString(331, 16204, 119);
        }

        public static string GetText332()
        {
            return Strings[332] ?? DecodeString(332, 16323, 19);
        }

        public static string GetText333()
        {
            return Strings[333] ?? DecodeString(333, 16342, 106);
        }

        public static string GetText334()
        {
            return Strings[334] ?? DecodeString(334, 16448, 103);
        }

        public static string GetText335()
        {
            // 184 bytes from 16551 to 16734. This is the longest slice from GetText285 onward and
            // ends where the 14-byte GetText336 begins.
            return Strings[335] ?? DecodeString(335, 16551, 184);
        }

        public static string GetText336()
        {
            return Strings[336] ?? DecodeString(336, 16735, 14);
        }

        public static string GetText337()
        {
            return Strings[337] ?? DecodeString(337, 16749, 18);
        }

        public static string GetText338()
        {
            // 166 bytes from 16767. 16767 + 166 = 16933, which is GetText339's offset.
            return Strings[338] ?? DecodeString(338, 16767, 166);
        }

        public static string GetText339()
        {
            return Strings[339] ?? DecodeString(339, 16933, 8);
        }

        public static string GetText340()
        {
            return Strings[340] ?? DecodeString(340, 16941, 13);
        }

        public static string GetText341()
        {
            return Strings[341] ?? DecodeString(341, 16954, 7);
        }

        public static string GetText342()
        {
            return Strings[342] ?? DecodeString(342, 16961, 9);
        }

        public static string GetText343()
        {
            return Strings[343] ?? DecodeString(343, 16970, 11);
        }

        public static string GetText344()
        {
            return Strings[344] ?? DecodeString(344, 16981, 59);
        }

        public static string GetText345()
        {
            return Strings[345] ?? DecodeString(345, 17040, 62);
        }

        public static string GetText346()
        {
            return Strings[346] ?? DecodeString(346, 17102, 55);
        }

        public static string GetText347()
        {
            return Strings[347] ?? DecodeString(347, 17157, 55);
        }

        public static string GetText348()
        {
            // 62 bytes from 17212 to 17273, the same length as GetText345 but a different range.
            return Strings[348] ?? DecodeString(348, 17212, 62);
        }

        public static string GetText349()
        {
            return Strings[349] ?? DecodeString(349, 17274, 84);
        }

        public static string GetText350()
        {
            return Strings[350] ?? DecodeString(350, 17358, 77);
        }

        public static string GetText351()
        {
            return Strings[351] ?? DecodeString(351, 17435, 122);
        }

        public static string GetText352()
        {
            return Strings[352] ?? DecodeString(352, 17557, 67);
        }

        public static string GetText353()
        {
            return Strings[353] ?? DecodeString(353, 17624, 120);
        }

        public static string GetText354()
        {
            // Three bytes from 17744 to 17746, between two long neighbours of 120 and 95 bytes.
            return Strings[354] ?? DecodeString(354, 17744, 3);
        }

        public static string GetText355()
        {
            return Strings[355] ?? DecodeString(355, 17747, 95);
        }

        public static string GetText356()
        {
            return Strings[356] ?? DecodeString(356, 17842, 12);
        }

        public static string GetText357()
        {
            return Strings[357] ?? DecodeString(357, 17854, 8);
        }

        public static string GetText358()
        {
            return Strings[358] ?? DecodeString(358, 17862, 30);
        }

        public static string GetText359()
        {
            return Strings[359] ?? DecodeString(359, 17892, 86);
        }

        public static string GetText360()
        {
            // 114 bytes from 17978 to 18091. GetText361 then covers 54 bytes from 18092.
            return Strings[360] ?? DecodeString(360, 17978, 114);
        }

        public static string GetText361()
        {
            return Strings[361] ?? DecodeString(361, 18092, 54);
        }

        public static string GetText362()
        {
            return Strings[362] ?? DecodeString(362, 18146, 6);
        }

        public static string GetText363()
        {
            return Strings[363] ?? DecodeString(363, 18152, 104);
        }

        public static string GetText364()
        {
            return Strings[364] ?? DecodeString(364, 18256, 12);
        }

        public static string GetText365()
        {
            return Strings[365] ?? DecodeString(365, 18268, 7);
        }

        public static string GetText366()
        {
            return Strings[366] ?? DecodeString(366, 18275, 12);
        }

        public static string GetText367()
        {
            // 27 bytes from 18287 to 18313. The last slice begins at 18314.
            return Strings[367] ?? DecodeString(367, 18287, 27);
        }

        /// <summary>
        /// The final entry covers 164 bytes from 18314, ending at 18478. That end is the minimum
        /// length Utf8Data needs for every getter to succeed, and 368 is the highest slot index
        /// Strings must hold.
        /// </summary>
        public static string GetText368()
        {
            // Reads slot 368, so a Strings array shorter than 369 elements throws
            // IndexOutOfRangeException here before any decoding is tried.
            return Strings[368] ?? DecodeString(368, 18314, 164);
        }
    }
}
