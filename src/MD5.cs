using System;
using System.IO;

namespace DuplicateFinder.Engine
{
    /// <summary>
    /// MD5 of a file's contents as hex text, the group key of CheckMethod.MD5.
    /// </summary>
    public static class MD5
    {
        public static string CalcHashCode(string file)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            using (var stream = File.OpenRead(file))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }
    }
}
