/*
 * Reconciles drawing records in the working database with the .sat files of a project folder.
 * Every loaded drawing is first marked missing, each .sat file in the folder clears the flags of
 * the record with the matching lowercased relative path, and then every record's stored path is
 * checked on disk before saving. A null or empty folder does nothing.
 */
using jalnenex.projectdb;
using jalnenex.workingdb;
using AlriMex.Infrastructure.Database;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using jalnenex.Data;

namespace jalnenex.Validation
{
    public class DrawingValidationHelper
    {
        /// <summary>
        /// Progress payload: Maximum is the file count and Value is the index of the file being
        /// handled, so three files report 0, 1 and 2, never 3.
        /// </summary>
        public class ValidationProgress
        {
            private string _filename;
            private int _maximum;
            private int _value;

            public string Filename
            {
                get { return _filename; }
                set { _filename = value; }
            }

            public int Maximum
            {
                get { return _maximum; }
                set { _maximum = value; }
            }

            public int Value
            {
                get { return _value; }
                set { _value = value; }
            }
        }

        public DrawingValidationHelper()
        {
        }


        /// <summary>
        /// Builds a relative path through Uri, unescapes it and turns '/' into the platform
        /// separator. Example: anker C:\proj\ and ziel C:\proj\sub\a.sat give sub\a.sat; without
        /// the trailing separator, proj counts as a file and shows up in the result.
        /// </summary>
        internal static string RelativePath(string anker, string ziel) // aus Dupolib kopiert
        {
            Uri aUri = new Uri(anker);
            Uri zUri = new Uri(ziel);
            return Uri.UnescapeDataString(aUri.MakeRelativeUri(zUri).ToString()).Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
        }

        public static async Task ValidateProjectFolderDrawingsAsync(IProgress<ValidationProgress> progress, string projectFolder)
        {
            // Drawing validation is full file system check

            if (!string.IsNullOrEmpty(projectFolder))
            {
                using (var db = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
                {
                    db.SetContextTimeout(TimeoutType.UI);
                    await db.Drawings.LoadAsync();

                    // Every record starts as missing; only a file match or a file found on disk
                    // clears the flag.
                    foreach (var item in db.Drawings.Local) { item.IsMissing = true; }

                    var di = new System.IO.DirectoryInfo(projectFolder);
                    // Only the top directory is searched, so each relative path below is a bare
                    // lowercased file name.
                    var files = di.GetFiles("*.sat");

                    var counter = 0;

                    foreach (var file in files)
                    {
                        if (progress != null)
                        {
                            progress.Report(new ValidationProgress()
                            {
                                Maximum = files.Count(),
                                Filename = file.Name,
                                Value = counter
                            });
                        }


                        // Lowercasing lines up with the lowercased comparison below, and a match
                        // also writes the path back in lowercase.
                        var satFilename = RelativePath(di.FullName + "\\", file.FullName.ToLower());

                        if (db.Drawings.Local.Any(p => p.Path.ToLower() == satFilename))
                        {
                            var found = db.Drawings.Local.First(p => p.Path.ToLower() == satFilename);
                            found.IsMissing = false;
                            found.IsRemoved = false;
                            found.Path = satFilename;
                        }

                        counter++;
                    }

                    // This second pass covers records that no file matched, such as subfolder or
                    // absolute paths. Records whose file is absent keep IsMissing true and their
                    // IsRemoved unchanged.
                    foreach (var drawing in db.Drawings.Local)
                    {
                        var satPath = drawing.Path;
                        if (!System.IO.Path.IsPathRooted(satPath))
                        {
                            satPath = System.IO.Path.Combine(di.FullName, drawing.Path); // combine folder and relative sat path
                            satPath = System.IO.Path.GetFullPath(satPath);               // resolve relative directory changes e.g. "..\xyz"
                        }
                        if (System.IO.File.Exists(satPath))
                        {
                            drawing.IsMissing = false;
                            drawing.IsRemoved = false;
                        }
                    }
                    // Saves all flag and path changes tracked since the load, synchronously.
                    db.SaveChanges();
                }

            }
        }
    }
}
