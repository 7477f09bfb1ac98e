/*
 * Holds compile-time build constants and the data shapes for tracked files. BuildProfile derives
 * the edition, display name and folder names from the single Student flag, and DataDirectory joins
 * the per-user local application data folder with AppFolder. ManagedCatalog is a list of
 * ManagedRecord path and SHA-256 pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DesktopInk
{
    public static class BuildProfile
    {
        public const string Version = "1.3.7";
        public const bool Student = false;
        public const string Edition = Student ? "student" : "general";
        public const string DisplayName = Student ? "DesktopInk 大学生向け" : "DesktopInk 一般向け";
        public const string AppFolder = Student ? "DesktopInk Student" : "DesktopInk";
        public const string DefaultDataFolder = Student ? "DesktopinkStudent" : "Desktoplnk";
        public static string DataDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolder); }
        }
    }

    public class ManagedRecord
    {
        public string Path = null;
        public string Sha256 = null;
    }

    public class ManagedCatalog
    {
        public List<ManagedRecord> Files = new List<ManagedRecord>();
    }
}
