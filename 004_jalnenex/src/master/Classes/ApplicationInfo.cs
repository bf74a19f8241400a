using System.Reflection;

namespace jalnenex.master.Classes
{
    /// <summary>
    /// Company and product names of the running program, read from its assembly attributes; the
    /// assembly name stands in where an attribute is missing.
    /// </summary>
    public static class ApplicationInfo
    {
        private static Assembly ProgramAssembly => Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

        public static string CompanyName()
        {
            return ProgramAssembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? ProgramAssembly.GetName().Name;
        }

        public static string ProductName()
        {
            return ProgramAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? ProgramAssembly.GetName().Name;
        }
    }
}
