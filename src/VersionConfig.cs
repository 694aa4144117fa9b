/*
 * Holds the version as a string constant, also parsed into a Version.
 */
using System;

public class VersionConfig {
    public static Version CalmerioVersion = new Version(CalmerioVersionString);
    public const string CalmerioVersionString = "0.12.1";
}
