/*
 * Static process-wide settings. Each property is null until some code assigns it, and reads see
 * the latest assignment.
 */
using Business.Models;

namespace Business.Core;

public static class AppSettingLocal
{
    public static string DbType { get; set; }
    public static string ConnectionString { get; set; }
    public static string SchoolCode { get; set; }
    public static string ProductVersion { get; set; }
   
}
