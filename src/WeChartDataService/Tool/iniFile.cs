/*
 * Reads and writes key=value lines grouped under [section] headers. Every call re-reads the whole
 * file, and SetValue rewrites it whole. Section and key names match case-insensitively after
 * trimming, and the first match wins. A missing file reads as empty and is created on the first
 * SetValue.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZHWYKJ.Tool
{
    public class iniFile
    {
        private string path;

        public iniFile(string path)
        {
            // Backslashes become the platform's separator, so a Windows-style path also works
            // where '/' is used.
            this.path = path.Replace('\\', Path.DirectorySeparatorChar);
        }

        public string GetValue(string section, string key)
        {
            List<string> lines = ReadLines();
            int end;
            int index = Find(lines, section, key, out end);
            // The value is everything after the first '=', trimmed. For example, "Ffmpeg = C:\a=b"
            // gives "C:\a=b". A missing key or section gives "".
            return index < 0 ? "" : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        public void SetValue(string section, string key, string value)
        {
            List<string> lines = ReadLines();
            int end;
            int index = Find(lines, section, key, out end);
            if (index >= 0)
            {
                // The line is rewritten in plain key=value form. The original spacing and the
                // key's original casing are lost.
                lines[index] = key + "=" + value;
            }
            else if (end >= 0)
            {
                // Inserts right after the section's last key line, or right after its header if it
                // has no keys. It goes ahead of any blank or comment lines that follow.
                lines.Insert(end, key + "=" + value);
            }
            else
            {
                // A section that does not exist is appended at the end of the file together with
                // the key.
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            File.WriteAllLines(path, lines);
        }

        private List<string> ReadLines()
        {
            return File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        /// <summary>
        /// 返回key所在行，没有时返回-1；end为该节最后一个key的下一行，没有该节时为-1
        /// </summary>
        private static int Find(List<string> lines, string section, string key, out int end)
        {
            // Example: for lines "[Path]", "A=1", "", "[B]" and key "C", end becomes 2 after "A=1"
            // and the result is -1. SetValue then inserts at 2, before the blank line.
            end = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("["))
                {
                    // A repeated header for the same section turns matching back on, so keys under
                    // every copy are searched and end follows the last copy.
                    inSection = string.Equals(line, "[" + section + "]", StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                    {
                        end = i + 1;
                    }
                }
                else if (inSection && line.Contains("="))
                {
                    end = i + 1;
                    if (string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }
    }
}
