using System;
using System.IO;
using System.Text.Json;

namespace jalnenex.master.Classes
{
    public class SettingsHelper
    {
        /// <summary>
        /// Instantiates a new instance of the SettingsHelper type.
        /// </summary>
        public SettingsHelper( )
        {
        }



#region Methods

        /// <summary>
        /// Deserializes a JSON application settings string to strongly typed settings class
        /// </summary>
        /// <typeparam name="T">Settings class type</typeparam>
        /// <param name="settingsPath">Settings file path with extension</param>
        /// <returns>T as T</returns>
        internal static T DeserializeJsonFile<T>( string settingsPath )
        {//== DeserializeJsonFile ===============================================
            // Every failure returns default(T), including a missing file, bad JSON or an IO error.
            // For a reference type that is null, so callers must handle null.
            T output = default( T );
            try
            {
                // The path is relative to the settings folder. If an absolute path is passed,
                // Path.Combine returns that absolute path unchanged.
                var fullSettingsFilePath = System.IO.Path.Combine( ApplicationSettingsPath, settingsPath );
                // Null options mean System.Text.Json defaults, which use case-sensitive property
                // names. The file's names must match the C# member names exactly.
                output = JsonSerializer.Deserialize<T>( 
                    File.ReadAllBytes( fullSettingsFilePath ),
                    (JsonSerializerOptions)null );
            }//== try ==============================================================
            catch( Exception )
            {
            }//== catch ============================================================

            return output;
        }//== DeserializeJsonFile ==============================================



        /// <summary>
        /// Serializes an json application settings to string
        /// </summary>
        /// <typeparam name="T">Settings class type</typeparam>
        /// <param name="settingsPath">Settings file including path with extension</param>
        /// <param name="settingsSection">>Settings class object instance</param>
        internal static void SerializeJsonFile<T>( string settingsPath, T settingsSection )
        {//== SerializeJsonFile =================================================
            try
            {
                // Indented output keeps the settings file readable by hand.
                var options = new JsonSerializerOptions { WriteIndented = true };
                byte[] json = JsonSerializer.SerializeToUtf8Bytes( settingsSection, options );
                var fullSettingsFilePath = System.IO.Path.Combine( ApplicationSettingsPath, settingsPath );
                // The whole file is overwritten. All exceptions are swallowed, so a failed save
                // cannot be detected by the caller.
                File.WriteAllBytes( fullSettingsFilePath, json );
            }//== try ==============================================================
            catch( Exception )
            {
            }//== catch ============================================================
        }//== SerializeJsonFile ================================================



        /// <summary>
        /// Deserializes a JSON application settings string to strongly typed settings class
        /// </summary>
        /// <typeparam name="T">Settings class type</typeparam>
        /// <param name="settingsPathAndExtension">Settings file path with extension</param>
        /// <returns>T as T</returns>
        internal static T DeserializeJsonAnyFile<T>( string settingsPathAndExtension )
        {//== DeserializeJsonAnyFile ============================================
            // This takes a full path, unlike DeserializeJsonFile, and has the same default(T)
            // result on any failure.
            T output = default( T );
            try
            {
                output = JsonSerializer.Deserialize<T>(
                    File.ReadAllBytes( settingsPathAndExtension ),
                    (JsonSerializerOptions)null );
            }//== try ==============================================================
            catch( Exception )
            {
            }//== catch ============================================================

            return output;
        }//== DeserializeJsonAnyFile ===========================================



        /// <summary>
        /// Serializes an json application settings to string
        /// </summary>
        /// <typeparam name="T">Settings class type</typeparam>
        /// <param name="settingsPathAndExtension"> Settings file including path with extension</param>
        /// <param name="settingsSection">>Settings class object instance</param>
        internal static void SerializeJsonAnyFile<T>( string settingsPathAndExtension, T settingsSection )
        {//== SerializeJsonAnyFile ==============================================
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                byte[] json = JsonSerializer.SerializeToUtf8Bytes( settingsSection, options );
                // This writes to the exact path given, with no settings folder prefix, and errors
                // are swallowed.
                File.WriteAllBytes( settingsPathAndExtension, json );
            }//== try ==============================================================
            catch( Exception )
            {
            }//== catch ============================================================
        }//== SerializeJsonAnyFile =============================================

#endregion


#region Properties

        /// <summary>
        /// Gets the settings folder of the application
        /// </summary>
        public static string ApplicationSettingsPath
        {//== ApplicationSettingsPath ===========================================
            get
            {//== get ===========================================================
                // LocalApplicationData is per user and per machine and does not roam. The path is
                // rebuilt on every get.
                var strSettingspath = System.IO.Path.Combine(
                        Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ),
                        ApplicationInfo.CompanyName(),
                        ApplicationInfo.ProductName(),
                        "Settings" );

                try
                {//== try ========================================================
                    // The folder is created on demand. If creation fails, the path is still
                    // returned, and the later file read or write fails silently.
                    if( !Directory.Exists( strSettingspath ) ) System.IO.Directory.CreateDirectory( strSettingspath );
                }//== try ===========================================================
                catch
                {//== catch ======================================================
                }//== catch ======================================================

                return strSettingspath;
            }//== get ============================================================
        }//== ApplicationSettingsPath
#endregion
    }//== SettingsHelper ===================================================
}
