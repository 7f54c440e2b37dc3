/*
 * Appends diagnostic records to a file in the application's base directory: an exception with a
 * timestamp, a text line with an optional timestamp, or raw bytes. All three writers take the same
 * lock, so writes from different threads of the process do not interleave. Exceptions from
 * building the path, opening or writing are discarded, so logging does not throw to the caller.
 */
namespace Orion {
	using System;
	using System.IO;
	using System.Text;
	using System.Diagnostics;

	public static class Error {
		public static void WriteToFile(string _filename, Exception e) {
			lock (oWriteError) {
				try {
					String path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _filename);
					using (StreamWriter writer = new StreamWriter(path, true, Encoding.Default)) {
						// A null exception still writes a line holding only the timestamp and a
						// trailing space.
						writer.WriteLine(Convert.ToString(DateTime.Now) + " " + (e == null ? "" : e.Message + "\n" + e.StackTrace));
					}
				}
				catch (Exception) {
				}
			}
		}
		/// <summary>
		/// Always stamps the line with the current local time.
		/// </summary>
		public static void WriteToFile(string _filename, string sError) {
			WriteToFile(_filename, true, sError);
		}
		public static void WriteToFile(string _filename, bool _dateTimeNeed, string sError) {
			// A null message writes nothing and never takes the lock.
			if (sError != null) {
				lock (oWriteError) {
					try {
						String path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _filename);
						using (StreamWriter writer = new StreamWriter(path, true, Encoding.Default)) {
							if (_dateTimeNeed)
								writer.WriteLine(Convert.ToString(DateTime.Now) + " " + sError);
							else
								writer.WriteLine(sError);
						}
					}
					catch (Exception) {
					}
				}
			}
		}
		public static void WriteToFile(string _filename, byte[] _data) {
			// Bytes are appended as-is, with no timestamp or separator, so consecutive dumps run
			// together.
			if (_data != null) {
				lock (oWriteError) {
					try {
						String path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _filename);
						using (FileStream stream = new FileStream(path, FileMode.Append)) {
							using (BinaryWriter writer = new BinaryWriter(stream)) {
								writer.Write(_data);
							}
						}
					}
					catch (Exception) {
					}
				}
			}
		}

		private static object oWriteError = new object();
	}
}
