/*
 * File helpers over System.IO for the licence, flag and debug folders. Names are file names inside
 * a folder; WriteAtomic writes a temporary file and moves it over the target.
 */
using System.Collections.Generic;
using System.IO;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECFile
    {
        public static bool Exists(string folder, string name)
        {
            return File.Exists(Path.Combine(folder, name));
        }

        /// <summary>File names in folder matching pattern; empty when the folder is missing.</summary>
        public static List<string> List(string folder, string pattern)
        {
            List<string> names = new List<string>();
            if (!Directory.Exists(folder)) return names;
            foreach (string path in Directory.GetFiles(folder, pattern)) names.Add(Path.GetFileName(path));
            return names;
        }

        public static void EnsureDirectory(string folder)
        {
            Directory.CreateDirectory(folder);
        }

        public static void Delete(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            if (File.Exists(path)) File.Delete(path);
        }

        public static void WriteAtomic(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, text);
            File.Move(temporary, path, true);
        }
    }
}
