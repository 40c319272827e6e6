/*
 * Confirms that a game folder holds exactly the files named in its release inventory before an
 * update or rollback proceeds. Check reads the inventory, vets each listed path with CheckPath,
 * and then walks the folder tree with a stack, crossing off each file and directory it finds. Any
 * link, any unlisted entry, or any listed entry left over afterward raises an exception. When
 * previousOf is given, listed files are also hashed and compared, and the receipt text must match
 * previousOf. CheckAncestors rejects links in the root and in every folder above it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Actor.Presentation
{
    internal static class FordWindowsUpdateLayout
    {
        internal const string Folder = "Bell at the Ford";
        internal const string Game = "Bell at the Ford 2D.exe";
        internal const string Helper = "FordUpdater.exe";
        internal const string Inventory = "FordReleaseFiles.txt";
        internal const string Receipt = "FordRollbackOrigin.txt";
        internal const string Header = "Ford Windows player files v1";
        private static readonly StringComparer Paths = StringComparer.OrdinalIgnoreCase;

        internal static void CheckPath(string relative)
        {
            if (relative.Length == 0 || relative.Length > 1024) throw new InvalidDataException("Некорректный путь в архиве.");
            foreach (var segment in relative.Split('/'))
            {
                // The stem is the text before the first dot, upper-cased, so "com1.txt" gives
                // "COM1" and is rejected as a device name whatever its extension.
                var stem = segment.Split('.')[0].ToUpperInvariant();
                if (segment.Length == 0 || segment.Length > 255 || segment.EndsWith(".") || segment.EndsWith(" ") ||
                    segment.Any(c => c < 32 || "\\:\"<>|?*".IndexOf(c) >= 0) ||
                    stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" ||
                    ((stem.StartsWith("COM") || stem.StartsWith("LPT")) && stem.Length == 4 && char.IsDigit(stem[3])))
                    throw new InvalidDataException("Некорректное имя файла в архиве.");
            }
        }

        internal static void CheckAncestors(string directory)
        {
            // Walks from the given folder up to the drive root, so a link anywhere in the chain
            // stops the update.
            for (var parent = new DirectoryInfo(directory); parent != null; parent = parent.Parent)
            {
                if ((parent.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Автообновление недоступно в папке со ссылками. Распакуйте игру в обычную локальную папку.");
            }
        }

        internal static void Check(string root, bool installed, string previousOf = null)
        {
            CheckAncestors(root);
            // For an installed copy, the last folder name must equal Folder, ignoring case.
            if (installed && !Paths.Equals(Path.GetFileName(root), Folder))
                throw new IOException("Для обновления оставьте игру в отдельной папке «Bell at the Ford» из архива.");
            var list = Path.Combine(root, Inventory);
            // The inventory must exist, must not be a link, and must be at most 2 MiB before it is
            // read.
            if (!File.Exists(list) ||
                (File.GetAttributes(list) & FileAttributes.ReparsePoint) != 0 ||
                new FileInfo(list).Length > 2L * 1024 * 1024)
                throw new IOException("Не найден список файлов установленного выпуска. Распакуйте полную сборку.");
            var lines = File.ReadAllLines(list);
            // A valid inventory has the header line, at least one entry, and at most 30000 lines
            // in all.
            if (lines.Length < 2 || lines.Length > 30000 || lines[0] != Header)
                throw new InvalidDataException("Повреждён список файлов выпуска.");
            var expected = new HashSet<string>(Paths);
            var directories = new HashSet<string>(Paths);
            var hashes = new Dictionary<string, string>(Paths);
            foreach (var line in lines.Skip(1))
            {
                // Each entry is 64 hex digits, a tab at index 64, and a path of at least one
                // character from index 65.
                if (line.Length < 66 || line[64] != '\t' || !line.Take(64).All(Uri.IsHexDigit))
                    throw new InvalidDataException("Повреждён список файлов выпуска.");
                var relative = line.Substring(65);
                CheckPath(relative);
                // Duplicates are found ignoring case. The inventory and receipt may not be listed,
                // because they are added to the expected set separately below.
                if (!expected.Add(relative) || Paths.Equals(relative, Inventory) ||
                    Paths.Equals(relative, Receipt)) throw new InvalidDataException("Повторяющийся файл в списке выпуска.");
                hashes.Add(relative, line.Substring(0, 64));
                // Records every ancestor folder of the entry, so "a/b/c.dll" adds "a" and "a/b".
                for (var parent = relative.IndexOf('/'); parent >= 0; parent = relative.IndexOf('/', parent + 1))
                    directories.Add(relative.Substring(0, parent));
            }
            if (!expected.Contains(Game) || !expected.Contains(Helper) || !expected.Contains("UnityPlayer.dll") ||
                !expected.Contains("Bell at the Ford 2D_Data/globalgamemanagers") || !expected.Contains("Bell at the Ford 2D_Data/Managed/Assembly-CSharp.dll"))
                throw new InvalidDataException("В выпуске отсутствуют обязательные файлы игры.");
            // The inventory and, for a backup, the receipt must be on disk but have no hash to
            // check.
            expected.Add(Inventory); if (previousOf != null) expected.Add(Receipt);
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                foreach (var entry in Directory.EnumerateFileSystemEntries(pending.Pop()))
                {
                    // Expects root to have no trailing separator, so that the slice starts just
                    // after it.
                    var relative = entry.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                    var attributes = File.GetAttributes(entry);
                    var isDirectory = (attributes & FileAttributes.Directory) != 0;
                    // Remove both tests membership and consumes the entry, so whatever remains
                    // afterward was never found on disk.
                    if ((attributes & FileAttributes.ReparsePoint) != 0 ||
                        !(isDirectory ? directories.Remove(relative) : expected.Remove(relative)))
                        throw new IOException("В папке игры есть посторонние файлы или ссылки. Обновление остановлено.");
                    if (isDirectory) pending.Push(entry);
                    else if (previousOf != null && hashes.TryGetValue(relative, out var expectedHash))
                    {
                        using (var sha = SHA256.Create())
                        using (var stream = File.OpenRead(entry))
                            if (!Paths.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), expectedHash))
                                throw new IOException("Предыдущая копия была изменена.");
                    }
                }
            }
            // Any listed file or folder not met during the walk means the build is incomplete.
            if (expected.Count != 0 || directories.Count != 0)
                throw new IOException("В папке игры отсутствуют файлы выпуска. Распакуйте полную сборку.");
            // The whole receipt text must equal previousOf, ignoring case, with no trimming.
            if (previousOf != null && !Paths.Equals(File.ReadAllText(Path.Combine(root, Receipt)), previousOf))
                throw new IOException("Эта резервная копия принадлежит другой установке.");
        }
    }
}
