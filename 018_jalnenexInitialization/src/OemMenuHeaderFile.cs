/*
 * Repairs the partial-menu list in the Header.cui part of a CUIX zip package so that it names a
 * given partial file exactly once, by bare name. Repair copies the package to a temporary file.
 * RewriteHeader then loads Header.cui from that copy, asks OemMenuHeaderPlan which entries to
 * remove, replace or add, applies those edits and saves the part back. IsCorrect re-reads the
 * copy, and only when the plan for it is a no-op is a backup kept and the original replaced.
 * ReadPartialMenuEntries and MenuGroupNameOf only read a package, and all XML elements are matched
 * by LocalName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace jalnenex.Initialization
{
    // Reads and repairs the `<PartialMenuFile>` list in the Header.cui part of a main CUIX package.
    internal static class OemMenuHeaderFile
    {
        internal const string BackupSuffix = ".firecad-backup";
        private const string TempSuffix = ".firecad-repair.tmp";
        private const string HeaderPartName = "Header.cui";
        private const string PartialMenuElementName = "PartialMenuFile";
        private const string CommonItemsElementName = "CommonItems";

        // Edits a temporary copy, verifies it reads back with a correct list, keeps a one-time backup of the
        // original and then replaces the original with the copy. The temporary file is removed in any case.
        internal static bool Repair(string mainCuix, string partialFileName, Action<string> log)
        {
            // A null delegate means no entry is treated as another profile's menu, so only entries
            // naming partialFileName are edited.
            return Repair(mainCuix, partialFileName, log, null);
        }

        internal static bool Repair(string mainCuix, string partialFileName, Action<string> log, Func<string, bool> isOtherFireCadMenu)
        {
            if (mainCuix == null) throw new ArgumentNullException("mainCuix");
            if (partialFileName == null) throw new ArgumentNullException("partialFileName");
            if (log == null) throw new ArgumentNullException("log");

            // The temporary path is fixed per package, and the overwriting copy below replaces any
            // stale file of that name.
            string temp = mainCuix + TempSuffix;
            try
            {
                File.Copy(mainCuix, temp, true);
                // False here means one of three things: there is no Header.cui, the list is
                // already correct, or there is no CommonItems element to add to. The original is
                // untouched and the copy is deleted in finally.
                if (!RewriteHeader(temp, mainCuix, partialFileName, log, isOtherFireCadMenu))
                {
                    return false;
                }
                // The copy is opened afresh, so this checks that the saved XML parses and that a
                // second plan over it finds nothing left to do.
                if (!IsCorrect(temp, partialFileName, isOtherFireCadMenu))
                {
                    log.Invoke("The repaired copy of " + mainCuix + " did not read back with a correct partial-menu list - leaving the original untouched");
                    return false;
                }

                // The backup is taken before the replace, and its errors are swallowed, so a
                // failed backup does not stop the repair.
                KeepBackupOnce(mainCuix, log);
                File.Replace(temp, mainCuix, null);
                return true;
            }
            finally
            {
                // Cleanup errors are ignored so they cannot replace the result or the exception
                // coming from the try block.
                try
                {
                    if (File.Exists(temp)) File.Delete(temp);
                }
                catch
                {
                }
            }
        }

        // The `<PartialMenuFile>` texts of the package's Header.cui, in document order. Matching LocalNames keeps
        // the reader namespace-tolerant. Null when there is no Header.cui part.
        internal static IReadOnlyList<string> ReadPartialMenuEntries(string cuixPath)
        {
            using (ZipArchive package = ZipFile.OpenRead(cuixPath))
            {
                ZipArchiveEntry header = FindHeaderPart(package);
                if (header == null)
                {
                    return null;
                }

                using (Stream stream = header.Open())
                {
                    // Entries are returned untrimmed and from any depth, and trimming is left to
                    // the plan. XML parse errors are not caught here.
                    return XDocument.Load(stream).Descendants()
                        .Where(e => e.Name.LocalName == PartialMenuElementName)
                        .Select(e => e.Value)
                        .ToList();
                }
            }
        }

        internal static bool IsCorrect(string cuixPath, string partialFileName)
        {
            return IsCorrect(cuixPath, partialFileName, null);
        }

        internal static bool IsCorrect(string cuixPath, string partialFileName, Func<string, bool> isOtherFireCadMenu)
        {
            IReadOnlyList<string> entries = ReadPartialMenuEntries(cuixPath);
            // A package without Header.cui counts as incorrect, not as correct.
            return entries != null && OemMenuHeaderPlan.For(entries, partialFileName, isOtherFireCadMenu).IsNoOp;
        }

        // The MenuGroup element's Name attribute inside a CUIX package. Null when it cannot be read.
        internal static string MenuGroupNameOf(string cuixPath)
        {
            try
            {
                // Any failure, including a file that is not a zip or holds bad XML, is reported as
                // null through the catch below.
                if (string.IsNullOrWhiteSpace(cuixPath) || !File.Exists(cuixPath))
                {
                    return null;
                }
                using (ZipArchive package = ZipFile.OpenRead(cuixPath))
                {
                    // The entry is matched by its file name case-insensitively, whatever folder it
                    // sits in inside the archive, and the first match wins.
                    ZipArchiveEntry entry = package.Entries.FirstOrDefault(e => string.Equals(e.Name, "MenuGroup.cui", StringComparison.OrdinalIgnoreCase));
                    if (entry == null)
                    {
                        return null;
                    }
                    using (Stream stream = entry.Open())
                    {
                        // Matched by LocalName, not by namespace.
                        XElement group = XDocument.Load(stream).Descendants().FirstOrDefault(e => e.Name.LocalName == "MenuGroup");
                        return group?.Attribute("Name")?.Value;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// describedAs only feeds log messages, so they name the original package rather than the
        /// temporary copy.
        /// </summary>
        private static bool RewriteHeader(string cuixCopy, string describedAs, string partialFileName, Action<string> log, Func<string, bool> isOtherFireCadMenu)
        {
            using (ZipArchive package = ZipFile.Open(cuixCopy, ZipArchiveMode.Update))
            {
                ZipArchiveEntry headerEntry = FindHeaderPart(package);
                if (headerEntry == null)
                {
                    log.Invoke(describedAs + " has no Header.cui part - cannot repair its partial-menu list");
                    return false;
                }

                XDocument document;
                using (Stream stream = headerEntry.Open())
                {
                    document = XDocument.Load(stream);
                }

                // The list is captured before any edit, so the plan's indexes stay positions in
                // this list.
                var partialList = document.Descendants().Where(e => e.Name.LocalName == PartialMenuElementName).ToList();

                var plan = OemMenuHeaderPlan.For(partialList.Select(e => e.Value), partialFileName, isOtherFireCadMenu);
                if (plan.IsNoOp)
                {
                    log.Invoke(describedAs + " already lists " + partialFileName + " exactly once by bare name; if the menu is still missing it is for another reason (is " + partialFileName + " present in the Support folder?)");
                    return false;
                }

                // A new entry goes under the parent of the first existing PartialMenuFile, or else
                // under the first CommonItems element.
                XElement commonItems = partialList.FirstOrDefault()?.Parent ?? document.Descendants().FirstOrDefault(e => e.Name.LocalName == CommonItemsElementName);
                // The namespace is copied from a sibling or the parent so that the added element
                // matches the document's own elements.
                XNamespace elementNamespace = partialList.FirstOrDefault()?.Name.Namespace ?? commonItems?.Name.Namespace ?? XNamespace.None;

                // Remove detaches elements from the document but not from partialList, so every
                // index stays valid. The plan never lists the replaced index among the removals.
                foreach (int index in plan.RemoveIndexes)
                {
                    log.Invoke("Removing surplus partial-menu entry '" + partialList[index].Value + "' from " + describedAs);
                    partialList[index].Remove();
                }

                // The plan sets AddBare only when nothing is replaced, so this branch and the next
                // never both run.
                if (plan.ReplaceAtIndex.HasValue)
                {
                    int index = plan.ReplaceAtIndex.Value;
                    log.Invoke("Replacing partial-menu entry '" + partialList[index].Value + "' with '" + partialFileName + "' in " + describedAs);
                    partialList[index].Value = partialFileName;
                }
                else if (plan.AddBare)
                {
                    // Returning here skips the save, so only the copy is left edited, and it is
                    // then deleted.
                    if (commonItems == null)
                    {
                        log.Invoke(describedAs + " Header.cui has no CommonItems element - cannot add a partial-menu entry");
                        return false;
                    }
                    log.Invoke("Adding missing partial-menu entry '" + partialFileName + "' to " + describedAs);
                    commonItems.Add(new XElement(elementNamespace + PartialMenuElementName, partialFileName));
                }

                using (Stream stream = headerEntry.Open())
                {
                    // Truncation is needed because the new XML may be shorter than the old, which
                    // would otherwise leave trailing bytes in the part.
                    stream.SetLength(0);
                    document.Save(stream);
                }
            }

            // True means the edits were saved into the copy but not yet verified.
            return true;
        }

        private static void KeepBackupOnce(string mainCuix, Action<string> log)
        {
            try
            {
                string backup = mainCuix + BackupSuffix;
                // An existing backup is never overwritten, so it keeps the package as it was
                // before the first repair.
                if (!File.Exists(backup))
                {
                    File.Copy(mainCuix, backup);
                    log.Invoke("Kept a copy of the main CUIX before repairing it: " + backup);
                }
            }
            catch
            {
            }
        }

        private static ZipArchiveEntry FindHeaderPart(ZipArchive package)
        {
            return package.Entries.FirstOrDefault(e => string.Equals(e.Name, HeaderPartName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
