/*
 * Loads UTF-16 strings from an embedded resource named after the assembly and returns them by
 * index; Get works only after LoadStrings has filled the array.
 */
namespace Protect_System {

	using System;
	using System.Text;
	using System.Reflection;
	using System.IO;

	static internal class StringTable {
		private static string[] strings;
		internal static void LoadStrings() {
			Assembly assem = Assembly.GetExecutingAssembly();
			using (Stream streamChars = assem.GetManifestResourceStream(assem.GetName().Name + "_HiddenStrings")) {
				byte[] data = new byte[streamChars.Length];
				streamChars.Read(data, 0, (int)streamChars.Length);
				// Layout: an Int32 count, then one Int32 byte offset per string; each string ends
				// where the next starts and the last at the data's end, e.g. count 2 with offsets
				// 12 and 20 gives bytes 12-19 and 20 onward.
				strings = new string[BitConverter.ToInt32(data,0)];
				int indexStringLengthInBytes;
				int indexNextString = BitConverter.ToInt32(data, 4);
				for (int i = 0; i < strings.Length - 1; i++) {
					indexStringLengthInBytes = indexNextString;
						indexNextString = BitConverter.ToInt32(data, (i + 2) * 4);
						strings[i] = Encoding.Unicode.GetString(data, indexStringLengthInBytes, indexNextString - indexStringLengthInBytes);
				}
				strings[strings.Length - 1] = Encoding.Unicode.GetString(data, indexNextString, data.Length - indexNextString);
			}
		}

		internal static string Get(int index) {
			return strings[index];
}
		}
}
