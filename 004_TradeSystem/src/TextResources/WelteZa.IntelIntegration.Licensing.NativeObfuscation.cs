/*
 * Turns a fixed byte table into UTF-8 text in place when the type is first used, then serves seven
 * strings, each a fixed slice of that table that is decoded on first request and cached. The rest
 * of the file declares licensing contracts: a status enum, the hardware-id, store and validator
 * interfaces, and constants.
 */
namespace TextResources {
using global::System;
using global::System.Runtime.InteropServices;
using global::System.Text;

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class StringTable
{
  internal static byte[] EncodedBytes;
  /// <summary>
  /// One slot per getter; a null slot means that slice has not been decoded yet.
  /// </summary>
  internal static string[] CachedStrings;
  static StringTable()
  {
    CachedStrings = new string[7];
    EncodedBytes = new byte[240]
    {
      217, 223, 199, 219, 203, 217, 205, 193, 203, 199,
      193, 213, 201, 213, 204, 196, 200, 223, 207, 216,
      204, 218, 245, 217, 226, 193, 223, 199, 223, 211,
      209, 199, 90, 22, 88, 60, 174, 94, 15, 93,
      54, 83, 48, 81, 61, 87, 58, 84, 27, 74,
      20, 185, 78, 32, 77, 29, 66, 45, 65, 22,
      70, 47, 69, 23, 58, 91, 57, 107, 63, 99,
      204, 60, 102, 51, 80, 49, 95, 55, 95, 197,
      42, 64, 40, 65, 47, 121, 44, 72, 34, 78,
      32, 70, 38, 79, 36, 77, 240, 235, 24, 84,
      30, 122, 236, 28, 65, 19, 116, 17, 118, 23,
      127, 21, 100, 10, 89, 8, 82, 255, 12, 99,
      2, 108, 1, 81, 6, 98, 4, 97, 250, 158,
      248, 146, 254, 151, 253, 175, 243, 175, 0, 241,
      158, 247, 144, 245, 143, 235, 133, 232, 188, 239,
      132, 236, 182, 227, 136, 225, 140, 231, 132, 228,
      136, 219, 182, 216, 142, 47, 221, 142, 211, 130,
      209, 131, 215, 135, 212, 187, 202, 162, 201, 152,
      207, 157, 204, 175, 194, 163, 42, 49, 198, 137,
      197, 157, 186, 211, 184, 216, 190, 213, 188, 221,
      66, 179, 223, 176, 230, 183, 218, 181, 200, 171,
      205, 168, 254, 175, 198, 173, 202, 83, 160, 202,
      166, 207, 165, 243, 154, 254, 152, 244, 158, 248,
      156, 245, 146, 251, 122, 97, 32, 53, 33, 32
    };
    // Each byte is XORed with its own index and with 170. Running this exactly once, before any
    // getter can read the table, means DecodeAt always sees the restored bytes; running it a
    // second time would undo it.
    for (int i = 0; i < EncodedBytes.Length; i++)
        EncodedBytes[i] = (byte)(EncodedBytes[i] ^ i ^ 170);
  }
  /// <summary>
  /// Decodes count bytes from offset as UTF-8 and stores the result in slot index. The getters'
  /// slices are contiguous: for example, GetText3 covers 32 to 97 and GetText4 starts at 98.
  /// </summary>
  private static string DecodeAt(int index, int offset, int count)
  {
    string text = Encoding.UTF8.GetString(EncodedBytes, offset, count);
    CachedStrings[index] = text;
    return text;
  }
  public static string GetText0()
  {
    // The ?? returns the cached string after the first call, so the slice is decoded only when its
    // slot is still null.
    return CachedStrings[0] ?? DecodeAt(0, 0, 5);
  }
  public static string GetText1()
  {
    return CachedStrings[1] ?? DecodeAt(1, 5, 9);
  }
  public static string GetText2()
  {
    return CachedStrings[2] ?? DecodeAt(2, 14, 18);
  }
  public static string GetText3()
  {
    return CachedStrings[3] ?? DecodeAt(3, 32, 66);
  }
  public static string GetText4()
  {
    return CachedStrings[4] ?? DecodeAt(4, 98, 90);
  }
  public static string GetText5()
  {
    return CachedStrings[5] ?? DecodeAt(5, 188, 48);
  }
  public static string GetText6()
  {
    // The last slice, offset 236 plus 4 bytes, ends exactly at the table's 240th byte.
    return CachedStrings[6] ?? DecodeAt(6, 236, 4);
  }
}
}




namespace TradeSystem.Licensing
{
    /// <summary>
    /// Valid is the first member, so it is this enum's default value, 0.
    /// </summary>
    public enum LicenseStatus
    {
        Valid,
        NotFound,
        Malformed,
        InvalidSignature,
        HardwareIdMismatch,
        Expired
    }

    public interface IHardwareIdProvider
    {
        string GetHardwareId();
    }
    public interface ILicenseStore
    {
        string FilePath { get; }
        /// <summary>
        /// The result is nullable, so callers must handle a null return.
        /// </summary>
        TradeSystem.Licensing.Model.LicenseFile? Load();
        void Save(TradeSystem.Licensing.Model.LicenseFile licenseFile);
        void Delete();
    }

    public interface ILicenseValidator
    {
        TradeSystem.Licensing.LicenseValidationResult Validate(
            TradeSystem.Licensing.Model.LicenseFile licenseFile,
            string currentHardwareId);
    }
public static class LicensingConstants
    {
        public const string PublicKeyBase64 = "pkRc+1v+r5jb4kWUdcFlz2HDiYYUEtwUOlp9d0L+8q4=";

        public const string LicenseFileName = "license.lic";

        public const string LocalAppDataFolderName = "WelteZa";
    }
}
