/*
 * Exposes four embedded byte arrays as static properties; each get opens the named manifest
 * resource again and copies it into a new array.
 */
namespace FirmwareUpdateApp.Properties
{
    using System.IO;

    // The firmware images embedded in the exe (Resources/*.bin)
    internal class Resources
    {
        internal static byte[] mouseMcu1
        {
            get { return read("mouseMcu1"); }
        }

        internal static byte[] norDongMcu1
        {
            get { return read("norDongMcu1"); }
        }

        internal static byte[] dongMcu1
        {
            get { return read("dongMcu1"); }
        }

        internal static byte[] dongleMcu2
        {
            get { return read("dongleMcu2"); }
        }

        private static byte[] read(string name)
        {
            // The name must match the manifest resource name exactly; an unknown name gives a null
            // stream, and CopyTo then throws NullReferenceException.
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream(name))
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
