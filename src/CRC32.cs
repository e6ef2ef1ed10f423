namespace DuplicateFinder.Engine
{
    /// <summary>
    /// CRC32 hash algorithm of CheckMethod.CRC32, from the Crc32.NET package.
    /// </summary>
    public class CRC32 : Force.Crc32.Crc32Algorithm
    {
    }
}
