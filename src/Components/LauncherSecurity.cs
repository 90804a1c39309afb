/*
 * Checks a downloaded patch list before it is used, verifies designated local files against
 * SHA-256 sums taken from that list, and detects an already running game client. Each list line is
 * split on spaces into name, MD5, size and an optional SHA-256. ValidatePatchManifest rejects the
 * whole list at the first bad line and reports a Hungarian message through the out parameter.
 * ValidateProtectedFiles then looks up each entry of Interface.ProtectedFiles in the same lines
 * and hashes the matching file beside the executable. Failures are reported through return values;
 * only a failed file read can throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DorleNex.Components
{
    public static class LauncherSecurity
    {
        public static bool ValidatePatchManifest(string[] lines, out string error)
        {
            error = string.Empty;
            if (lines == null || lines.Length == 0)
            {
                error = "A biztonsági ellenőrzéshez nem érkezett patchlista.";
                return false;
            }

            // Names are compared case-insensitively, so a.txt and A.TXT count as duplicates.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in lines)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // Runs of spaces collapse into one separator, but tabs do not separate, so a
                // tab-separated line stays a single field and fails the three-field check.
                string[] s = raw.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                if (s.Length < 3)
                {
                    error = "Hibás patchlista-bejegyzés.";
                    return false;
                }

                string name = s[0].Trim();
                if (!IsSafeRelativePath(name))
                {
                    error = "Érvénytelen fájlútvonal a patchlistában: " + name;
                    return false;
                }

                long size;
                // Column order is name, MD5, size. Size is validated before MD5, so a line that is
                // wrong in both reports the size error.
                if (!long.TryParse(s[2], out size) || size < 0)
                {
                    error = "Érvénytelen fájlméret a patchlistában: " + name;
                    return false;
                }

                // Add returns false when the name is already present, which makes the duplicate
                // check and the insertion a single step.
                if (!names.Add(name))
                {
                    error = "Duplikált fájl a patchlistában: " + name;
                    return false;
                }

                string md5 = s[1].Trim();
                if (md5.Length != 32 || !IsHex(md5))
                {
                    error = "Érvénytelen MD5 érték: " + name;
                    return false;
                }

                // Only the fourth field is checked when present; any further fields are ignored.
                if (s.Length >= 4)
                {
                    string sha = s[3].Trim();
                    if (sha.Length != 64 || !IsHex(sha))
                    {
                        error = "Érvénytelen SHA-256 érték: " + name;
                        return false;
                    }
                }
            }

            return true;
        }

        public static bool ValidateProtectedFiles(string[] lines, out string error)
        {
            error = string.Empty;
            // With no protected files configured the loop is skipped and the method returns true.
            foreach (string protectedFile in Interface.ProtectedFiles)
            {
                // If a protected file's line has no valid fourth column, the file counts as having
                // no checksum and the whole check fails.
                string expected = FindSha256(lines, protectedFile);
                if (string.IsNullOrWhiteSpace(expected))
                {
                    error = "A patchlista nem tartalmaz SHA-256 ellenőrzőösszeget a védett fájlhoz: " + protectedFile;
                    return false;
                }

                // Protected names come from configuration, not from the list, and are resolved
                // against the executable's folder.
                string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, protectedFile);
                if (!File.Exists(local))
                {
                    error = "A védett fájl hiányzik: " + protectedFile;
                    return false;
                }

                // GetSha256 produces lowercase hex, and the list may use either case, so the
                // comparison ignores case.
                if (!string.Equals(GetSha256(local), expected, StringComparison.OrdinalIgnoreCase))
                {
                    error = "A védett fájl integritása nem megfelelő: " + protectedFile;
                    return false;
                }
            }

            return true;
        }

        public static bool IsGameAlreadyRunning(out string error)
        {
            error = string.Empty;
            // Process names carry no extension, so the configured exe name is stripped of it
            // first.
            string processName = Path.GetFileNameWithoutExtension(Interface.exename);
            Process[] processes;
            // If process enumeration throws, the game is treated as not running and launching
            // proceeds.
            try { processes = Process.GetProcessesByName(processName); }
            catch { return false; }

            if (processes != null && processes.Length > 0)
            {
                error = "A(z) " + LauncherSettings.Name + " kliens már fut. Zárd be a futó klienst, majd indítsd újra a launchert.";
                return true;
            }

            return false;
        }

        public static bool IsSafeRelativePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // Forward slashes become backslashes first, so both separators are checked the same
            // way.
            string normalized = path.Replace('/', '\\');
            // Drive-rooted and UNC paths are rejected, for example C:\x and \\host\share.
            if (Path.IsPathRooted(normalized)) return false;
            if (normalized.StartsWith("\\", StringComparison.Ordinal)) return false;
            string[] parts = normalized.Split(new[] {'\\'}, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                // Any . or .. segment fails, so a\..\b is refused even though it would stay inside
                // the folder; empty segments from doubled separators are dropped and allowed.
                if (part == "." || part == "..") return false;
            }
            return true;
        }

        private static string FindSha256(string[] lines, string fileName)
        {
            foreach (string raw in lines)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string[] s = raw.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                // The first line whose name matches case-insensitively is used; a line with a
                // malformed fourth column is skipped and the search continues.
                if (s.Length >= 4 && string.Equals(s[0].Trim(), fileName, StringComparison.OrdinalIgnoreCase))
                {
                    string sha = s[3].Trim();
                    if (sha.Length == 64 && IsHex(sha)) return sha;
                }
            }
            return string.Empty;
        }

        private static bool IsHex(string value)
        {
            foreach (char c in value)
            {
                // Only ASCII hex digits in either case pass. An empty string also passes, so
                // callers check the length first.
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!ok) return false;
            }
            return true;
        }

        private static string GetSha256(string filename)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(filename))
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder();
                // Two lowercase hex digits per byte give a 64-character string for SHA-256.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
