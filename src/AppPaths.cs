/*
 * Supplies fixed folder strings through static getters; the settings and log values are derived
 * from the root value when the class initializes.
 */
using System;
using System.Runtime.CompilerServices;
internal static class AppPaths 
{
    public static string GetRootFolder()
    { 
        return rootFolder;
    }

    public static string GetRootFolderPath()
    { 
        return GetRootFolder();
    }

    public static string GetSettingsFolder()
    {
        return settingsFolder;
    }

    public static string GetLogFolder()
    { 
        return logFolder;
    }

    private static string rootFolder = @"program files";
    private static string appDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\BrasaVik\";
    /// <summary>
    /// Initializers run in declaration order, so rootFolder must stay above this line; this yields
    /// "program files.db".
    /// </summary>
    private static string settingsFolder = AppPaths.GetRootFolderPath() + ".db";
    private static string logFolder =  AppPaths.GetRootFolderPath();
}
