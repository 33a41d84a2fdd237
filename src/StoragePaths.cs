/*
 * Supplies fixed storage locations from static fields; the data file name and the config location
 * are built from the install root when the class is first initialized.
 */
using System;

internal static class StoragePaths
{
	private static string installDirectory = "https://cloud.example/";
	private static string appDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\BrasaVik\\";
	/// <summary>
	/// Static field initializers run in textual order, so installDirectory must stay above these
	/// two lines.
	/// </summary>
	private static string dataDirectory = GetInstallRoot() + "ProcessHistory.db3";
	private static string configDirectory = GetInstallRoot() + "";
	public static string GetInstallDirectory() { return installDirectory; }
	public static string GetInstallRoot() { return GetInstallDirectory(); }
	public static string GetDataDirectory() { return dataDirectory; }
	public static string GetConfigDirectory() { return configDirectory; }
}
