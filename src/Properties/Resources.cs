using System.IO;

namespace GalleLia.Properties
{
    /// <summary>
    /// Files bundled into GalleLia.exe by GalleLia.csproj.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The bytes of the bundled SetACL.exe, embedded as GalleLia.SetACL.exe.
        /// </summary>
        internal static byte[] SetACL
        {
            get
            {
                using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("GalleLia.SetACL.exe"))
                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }
    }
}
