// Stand-in for Unity's UnityEngine.TextAsset (stubs/UnityEngine/Core): any file under a Resources folder.
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly string m_path;
        byte[] m_bytes;

        internal TextAsset(string path) { m_path = path; name = Path.GetFileNameWithoutExtension(path); }

        public byte[] bytes => m_bytes ?? (m_bytes = File.ReadAllBytes(m_path));
        public string text => new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true).ReadToEnd();
        public override string ToString() { return text; }
    }
}
