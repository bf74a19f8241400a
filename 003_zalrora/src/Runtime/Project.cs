/*
 * Gives static access to the project file path and derives the project's folder and name from it.
 * Both derived values are recomputed from LocalProjectFilePath on every read.
 */
namespace zalrora.Runtime
{
    using System.Diagnostics;
    using System.IO;

    public class Project
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private static string _localProjectFilePath;

        public static string LocalProjectFilePath
        {
            get
            {
				return _localProjectFilePath;
            }

            set
            {
                _localProjectFilePath = value;
            }
        }

        public static string CurrentProjectFolder
        {
            get
            {
                if (LocalProjectFilePath != null)
                {
                    // DirectoryInfo is built on a file path, so Parent is the folder that holds
                    // the file. For example, "C:\Jobs\A\plan.dwg" gives "C:\Jobs\A".
                    var parent = new DirectoryInfo(LocalProjectFilePath).Parent;

                    if (parent != null)
                    {
                        return parent.FullName;
                    }
                }

                // Reached when no path is set or the path has no parent, such as a bare root.
                return null;
            }
        }

        public static string CurrentProjectName
        {
            get
            {
                // "C:\Jobs\A\plan.dwg" gives "plan". A null path yields null, the same as
                // CurrentProjectFolder.
                return Path.GetFileNameWithoutExtension(LocalProjectFilePath);
            }
        }
    }
}
