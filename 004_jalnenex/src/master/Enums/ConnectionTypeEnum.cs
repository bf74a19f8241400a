/*
 * Two SQL Server login modes; values start at 1, so the default 0 matches neither member.
 */
using System.ComponentModel;

namespace jalnenex.master.Enums
{
    public enum ConnectionTypeEnum
    {
        [Description("SQL Server Authentication")]
        SqlServerAuth = 1,

        [Description("Windows Authentication")]
        WindowsAuth = 2
    };
}
