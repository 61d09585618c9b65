/*
 * Collects bytes across AppendData calls and renders all of them in GetText.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GenLib.Utils {

    /// <summary> Writes bytes as hex text: 16 a line, after the offset, with their printable characters. </summary>
    public class HexTextFormatter {
        private readonly List<byte> m_data = new List<byte>();

        public void AppendData(byte[] data) {
            m_data.AddRange(data);
        }

        public string GetText() {
            var text = new StringBuilder();

            for (int offset = 0; offset < m_data.Count; offset += 16) {
                var line = m_data.Skip(offset).Take(16).ToArray();
                var hex = string.Join(" ", line.Select(b => b.ToString("X2")));
                var chars = line.Select(b => b >= 0x20 && b < 0x7f ? (char)b : '.').ToArray();
                // Example: bytes 41 42 at offset 0 give "0000", two spaces, "41 42" padded to 47
                // characters (16 × 3 − 1, a full line's hex), two spaces and "AB". Non-printing
                // bytes show as dots.
                text.AppendFormat("{0:X4}  {1,-47}  {2}\n", offset, hex, new string(chars));
            }

            return text.ToString();
        }
    }
}
