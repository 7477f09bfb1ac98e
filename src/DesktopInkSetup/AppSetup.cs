/*
 * Installs, repairs, updates and uninstalls the application for the current user. Install copies a
 * checked embedded zip payload into the program folder, writes shortcuts and an uninstall registry
 * entry, and writes a workspace config if there isn't one. Before any change it snapshots the
 * affected files, their attributes and the registry key. Any failure restores those snapshots and
 * removes a default folder created by the attempt. Both Install and Uninstall first run Guard and
 * Busy and then check the existing installation, so a wrong folder, a running instance or another
 * edition stops them before anything is changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using DesktopInk;
using Microsoft.Win32;

namespace DesktopInkSetup {
/// <summary>
/// Deserialized from edition.xml; Edition and Version decide whether setup may overwrite an
/// existing install.
/// </summary>
public class Installation {
    public string Edition;
    public string Version;
}
public sealed class Engine {
    public static readonly string DefaultApp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DesktopInk");
    /// <summary>
    /// App is the install folder and Data holds settings; Menu is the Start-menu subfolder, and
    /// Auth is a license file that Uninstall deletes only on request.
    /// </summary>
    public string App = DefaultApp, Data = DesktopInk.BuildProfile.DataDirectory, Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DesktopInk"), RegistryName = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DesktopInk", Auth = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GogoAuth", "PRODUCT_ID", "license.json");
    public bool Test, FailAfterCopy;
    internal string TestInstallerSource;
    /// <summary>
    /// The exact set of entries payload.zip must contain; Install rejects any archive whose entry
    /// names differ from this list.
    /// </summary>
    public readonly string[] Payload = { "DesktopInk.exe", "DesktopInk.ico", "DesktopInk_操作マニュアル.pdf", "edition.xml", "purchase-url.txt" };
    public string Config { get { return Path.Combine(Data, "workspace.xml"); } }
    public string Catalog { get { return Path.Combine(Data, "managed-files.xml"); } }
    public string LinkName { get { return "DesktopInk.lnk"; } }
    /// <summary>
    /// Payload plus the uninstaller, which is copied from the running setup executable rather than
    /// from the zip.
    /// </summary>
    public string[] AppFiles { get { return Payload.Concat(new[] { "Uninstall.exe" }).ToArray(); } }
    /// <summary>
    /// Index order matters to Install: 0 is the desktop link and is optional, 1 is the menu link to
    /// the program, and 2 is the menu link to the uninstaller.
    /// </summary>
    public string[] Links { get { return new[] { Path.Combine(Desktop, LinkName), Path.Combine(Menu, LinkName), Path.Combine(Menu, "アンインストール.lnk") }; } }

    /// <summary>
    /// Prohibits DTDs and sets no resolver, so the version markers are read without expanding
    /// entities or fetching external references.
    /// </summary>
    static XmlReader SafeReader(Stream s) { return XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }); }
    void Guard() {
        // Production setup never accepts an arbitrary replaceable directory.  Tests use a temporary directory.
        if (!Test && !string.Equals(Path.GetFullPath(App), DefaultApp, StringComparison.OrdinalIgnoreCase)) throw new IOException("インストール先が一致しません。");
        // Both the executable path and the config path must pass ManagedFiles.SafeFile, or setup
        // stops before anything is written.
        if (!ManagedFiles.SafeFile(Path.Combine(App, "DesktopInk.exe")) || !ManagedFiles.SafeFile(Config)) throw new IOException("リンクされた保存先にはインストールできません。");
    }
    public void Busy() {
        // Throws on the first matching process found; it is disposed first so the handle isn't
        // leaked by the throw.
        if (Test) return; foreach (Process p in Process.GetProcessesByName("DesktopInk")) { p.Dispose(); throw new IOException("起動中のDesktopInkを「… → 終了」で閉じてください。"); }
    }
    public Installation Installed() {
        string marker = Path.Combine(App, "edition.xml");
        if (File.Exists(marker)) {
            // A marker from any edition other than general throws here, so each caller refuses to
            // overwrite or remove another edition's install.
            using (FileStream stream = File.OpenRead(marker)) { Installation current = (Installation)new System.Xml.Serialization.XmlSerializer(typeof(Installation)).Deserialize(SafeReader(stream)); if (current.Edition != "general") throw new IOException("別の版が存在します。相互上書きはできません。"); return current; }
        }
        // An executable with no marker is treated as a general install at a fixed version, so it
        // is still handled as an update rather than a fresh install.
        if (File.Exists(Path.Combine(App, "DesktopInk.exe"))) return new Installation { Edition = "general", Version = "1.1.4" };
        return null;
    }
    public string Mode() {
        Installation current = Installed();
        if (current == null) return "新規インストール";
        // Compared as System.Version: installed 1.2.0 against build 1.3.0 gives the update mode,
        // equal versions give repair, and installed 1.4.0 throws.
        Version old = new Version(current.Version), me = new Version(BuildProfile.Version);
        if (old > me) throw new IOException("新しい版がインストール済みです。古い版への上書きはできません。");
        return old == me ? "修復・再インストール" : "アップデート";
    }
    // The program's own WScript.Shell stands in where there is no COM; only COM objects are released.
    static void Release(object o) { if (Marshal.IsComObject(o)) Marshal.FinalReleaseComObject(o); }
    /// <summary>
    /// The parent folder is created first because the Start-menu subfolder may not exist on a first
    /// install.
    /// </summary>
    void Shortcut(string file, string target) {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        Type t = Type.GetType("WScript.Shell") ?? Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(t);
        object link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { file });
        try {
            Type lt = link.GetType();
            lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
            lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { App });
            lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        } finally { Release(link); Release(shell); }
    }
    /// <summary>
    /// A link counts as ours only when the folder of its target equals App, compared
    /// case-insensitively; a missing file is never ours.
    /// </summary>
    bool IsOurShortcut(string f) {
        if (!File.Exists(f)) return false;
        Type t = Type.GetType("WScript.Shell") ?? Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(t), link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { f });
        try { string target = (string)link.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null); return string.Equals(Path.GetDirectoryName(target), App, StringComparison.OrdinalIgnoreCase); }
        finally { Release(link); Release(shell); }
    }
    /// <summary>
    /// Keys are deduplicated case-insensitively; a null value records that the file did not exist,
    /// which tells Restore to delete it later.
    /// </summary>
    Dictionary<string, byte[]> Snapshot(IEnumerable<string> files) { return files.Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(x => x, x => File.Exists(x) ? File.ReadAllBytes(x) : null, StringComparer.OrdinalIgnoreCase); }
    /// <summary>
    /// Only the read-only bit is cleared, so overwrite and delete calls don't fail on such files;
    /// the other attributes stay as they were.
    /// </summary>
    static void Writable(string path) { if (File.Exists(path)) { FileAttributes a = File.GetAttributes(path); if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, a & ~FileAttributes.ReadOnly); } }
    void Preflight() {
        foreach (string name in AppFiles) {
            string path = Path.Combine(App, name); if (!File.Exists(path)) continue;
            try {
                Writable(path);
                // Opening each existing file for read-write with only read sharing fails while
                // another handle holds it in a conflicting way, so a locked file is reported
                // before any file is replaced.
                using (FileStream exclusive = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) { }
            } catch (Exception e) { throw new IOException("更新対象ファイルが使用中、または変更できません。DesktopInkと他のセットアップ画面を閉じて再実行してください。\n" + path, e); }
        }
    }
    /// <summary>
    /// Collects errors instead of stopping, so one unrestorable file doesn't leave the rest
    /// unrestored.
    /// </summary>
    List<Exception> Restore(Dictionary<string, byte[]> old, Dictionary<string, FileAttributes> attributes) {
        var failures = new List<Exception>();
        foreach (var x in old) {
            try {
                if (x.Value == null) { if (File.Exists(x.Key)) { Writable(x.Key); File.Delete(x.Key); } }
                else {
                    // Identical content is not rewritten, so a file that was never touched keeps
                    // its timestamps.
                    bool same = File.Exists(x.Key) && File.ReadAllBytes(x.Key).SequenceEqual(x.Value);
                    if (!same) { Directory.CreateDirectory(Path.GetDirectoryName(x.Key)); Writable(x.Key); File.WriteAllBytes(x.Key, x.Value); }
                    // Attributes are set after the content because Writable may have cleared
                    // read-only to allow the write.
                    if (attributes.ContainsKey(x.Key) && File.GetAttributes(x.Key) != attributes[x.Key]) File.SetAttributes(x.Key, attributes[x.Key]);
                }
            } catch (Exception e) { failures.Add(new IOException("復元できないファイル: " + x.Key, e)); }
        }
        return failures;
    }
    public void Install(string root, bool shortcut) {
        // A relative root is rejected only on a fresh install.
        Guard(); Busy(); string mode = Mode(); if (mode == "新規インストール" && !Path.IsPathRooted(root)) throw new IOException("保存先を完全なパスで指定してください。");
        // A shortcut that DesktopInk did not create is ambiguous; it may carry an unrelated user action.
        foreach (string link in Links) if (File.Exists(link) && !IsOurShortcut(link)) throw new IOException("同名の別ショートカットがあります: " + link);
        var old = Snapshot(AppFiles.Select(x => Path.Combine(App, x)).Concat(Links).Concat(new[] { Config }));
        // Attributes are captured only for files that existed, matching the non-null snapshot
        // entries.
        var oldAttr = old.Where(x => x.Value != null).ToDictionary(x => x.Key, x => File.GetAttributes(x.Key), StringComparer.OrdinalIgnoreCase);
        var oldRegistry = new Dictionary<string, object>(); var oldKinds = new Dictionary<string, RegistryValueKind>(); bool hadReg;
        // Value kinds are kept alongside values so the rollback recreates DWORD and string values
        // with their original types.
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegistryName)) { hadReg = k != null; if (k != null) foreach (string name in k.GetValueNames()) { oldRegistry[name] = k.GetValue(name); oldKinds[name] = k.GetValueKind(name); } }
        // A unique temp folder per run keeps parallel runs apart; the finally clause deletes it
        // whether or not install succeeds.
        string stage = Path.Combine(Path.GetTempPath(), "DesktopInk-Stage-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage); string createdRoot = null;
        try {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (var archive = new ZipArchive(s, ZipArchiveMode.Read)) {
                // Requiring the count to match and rejecting unknown or repeated names means a
                // five-entry archive passes only if it holds exactly the five Payload names.
                if (archive.Entries.Count != Payload.Length) throw new IOException("インストール内容が不足しています。");
                foreach (var entry in archive.Entries) {
                    if (!Payload.Contains(entry.FullName) || File.Exists(Path.Combine(stage, entry.FullName))) throw new IOException("不正なインストール内容です。");
                    using (Stream i = entry.Open()) using (FileStream o = File.Create(Path.Combine(stage, entry.FullName))) i.CopyTo(o);
                }
            }
            // The staged marker must be general and equal to the build version, so a mismatched
            // payload fails before the program folder is touched.
            using (FileStream m = File.OpenRead(Path.Combine(stage, "edition.xml"))) { Installation n = (Installation)new System.Xml.Serialization.XmlSerializer(typeof(Installation)).Deserialize(SafeReader(m)); if (n.Edition != "general" || n.Version != BuildProfile.Version) throw new IOException("版の種類またはバージョンが一致しません。"); }
            // Preflight and clearing read-only on links happen before the first copy, so a lock or
            // read-only file is found before any file is replaced.
            Preflight(); foreach (string l in Links) Writable(l);
            Directory.CreateDirectory(App);
            foreach (string name in Payload) File.Copy(Path.Combine(stage, name), Path.Combine(App, name), true);
            // Tests can substitute a different uninstaller source; the copy is made writable so a
            // later update or uninstall can replace or delete it.
            File.Copy(Test && TestInstallerSource != null ? TestInstallerSource : Application.ExecutablePath, Path.Combine(App, "Uninstall.exe"), true); Writable(Path.Combine(App, "Uninstall.exe"));
            // Lets tests trigger the rollback path after the files have been replaced.
            if (FailAfterCopy) throw new IOException("TEST: simulated interrupted update");
            // createdRoot is recorded only when the default subfolder did not exist before, so the
            // cleanup below never removes a folder the user already had.
            if (!File.Exists(Config)) { var store = new WorkspaceStore(Config); string createDefault = Path.Combine(root, "フォルダー1"); if (!Directory.Exists(createDefault)) createdRoot = createDefault; store.Initialize(root); }
            // The if guards only the desktop link: it is refreshed when requested or already
            // present, while both menu links are always rewritten.
            if (shortcut || File.Exists(Links[0])) Shortcut(Links[0], Path.Combine(App, "DesktopInk.exe")); Shortcut(Links[1], Path.Combine(App, "DesktopInk.exe")); Shortcut(Links[2], Path.Combine(App, "Uninstall.exe"));
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegistryName)) { k.SetValue("DisplayName", "DesktopInk 一般向け"); k.SetValue("DisplayVersion", BuildProfile.Version); k.SetValue("Publisher", "DesktopInk"); k.SetValue("InstallLocation", App); k.SetValue("DisplayIcon", Path.Combine(App, "DesktopInk.exe")); k.SetValue("UninstallString", "\"" + Path.Combine(App, "Uninstall.exe") + "\""); k.SetValue("NoModify", 1, RegistryValueKind.DWord); k.SetValue("NoRepair", 0, RegistryValueKind.DWord); }
        } catch (Exception e) {
            var failures = Restore(old, oldAttr);
            // The key is deleted and rebuilt from the captured values, so values written by this
            // attempt are removed; if there was no key before, none is recreated.
            try { Registry.CurrentUser.DeleteSubKeyTree(RegistryName, false); if (hadReg) using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegistryName)) foreach (var kv in oldRegistry) k.SetValue(kv.Key, kv.Value, oldKinds[kv.Key]); }
            catch (Exception re) { failures.Add(re); }
            // Remove the empty root created by this attempt only.  Keep any user-created folders.
            try { if (createdRoot != null && Directory.Exists(createdRoot) && Directory.GetFiles(createdRoot).All(x => Path.GetFileName(x) == ".desktopink-folder-id") && !Directory.GetDirectories(createdRoot).Any()) { foreach (string f in Directory.GetFiles(createdRoot)) File.Delete(f); Directory.Delete(createdRoot); } } catch (Exception re) { failures.Add(re); }
            // With a clean rollback the original exception is rethrown unchanged; otherwise
            // restore errors are appended to the message and attached as an AggregateException.
            if (failures.Count > 0) throw new IOException("更新に失敗し、一部の復元も完了できませんでした。元のエラー: " + e.Message + "\n" + string.Join("\n", failures.Select(x => x.Message)), new AggregateException(failures)); throw;
        } finally { Directory.Delete(stage, true); }
    }
    /// <summary>
    /// Keeps deletable catalog records with image or .dink extensions and drops any path inside App
    /// or Data, which are handled separately.
    /// </summary>
    public List<ManagedRecord> DataFiles() { return ManagedFiles.Deletable(Catalog).Where(x => new[] { ".png", ".jpg", ".jpeg", ".bmp", ".dink" }.Contains(Path.GetExtension(x.Path).ToLowerInvariant())).Where(x => !x.Path.StartsWith(App + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && !x.Path.StartsWith(Data + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).ToList(); }
    /// <summary>
    /// Builds the confirmation text from the same DataFiles list that Uninstall deletes from, so
    /// the preview matches what will be deleted.
    /// </summary>
    public string Review(bool settings, bool images, bool auth) { string s = "本体を削除: " + App + "\r\n\r\n設定・プリセット: " + (settings ? "削除" : "保持") + "\r\n" + Data + "\r\n画像・編集データ: " + (images ? "下記のみ削除" : "保持") + "\r\n"; if (images) s += string.Join("\r\n", DataFiles().Select(x => x.Path)) + "\r\n※記録のない旧データ・外部で変更されたファイル・無関係なファイルは残します。\r\n"; s += "\r\n認証情報: " + (auth ? "ローカルファイルのみ削除" : "保持") + "\r\n" + Auth + "\r\n削除してもGogoJungle上の端末認証解除にはなりません。"; return s; }
    public void Uninstall(bool settings, bool images, bool auth) {
        // Installed is called for its edition check, and Preflight ensures no program file is
        // locked before any data is deleted.
        Guard(); Busy(); Installed(); Preflight();
        // A file is deleted only when its current hash still equals the recorded Sha256, so files
        // changed since they were recorded are kept.
        if (images) foreach (ManagedRecord rec in DataFiles()) if (ManagedFiles.SafeFile(rec.Path) && File.Exists(rec.Path) && ManagedFiles.Hash(rec.Path) == rec.Sha256) File.Delete(rec.Path);
        // Only this fixed list of settings files is removed.
        if (settings) foreach (string name in new[] { "workspace.xml", "preferences.xml", "presets.xml", "update-check.txt", "update-session.bin", "last-update.txt" }) { string p = Path.Combine(Data, name); if (ManagedFiles.SafeFile(p) && File.Exists(p)) File.Delete(p); }
        if (auth && ManagedFiles.SafeFile(Auth) && File.Exists(Auth)) File.Delete(Auth);
        // Shortcuts not pointing into App are left alone.
        foreach (string l in Links) if (IsOurShortcut(l)) File.Delete(l);
        foreach (string name in AppFiles) { string p = Path.Combine(App, name); if (File.Exists(p)) File.Delete(p); }
        // Folders are removed only when empty, so leftover user files keep them in place.
        if (Directory.Exists(App) && !Directory.EnumerateFileSystemEntries(App).Any()) Directory.Delete(App);
        if (Directory.Exists(Menu) && !Directory.EnumerateFileSystemEntries(Menu).Any()) Directory.Delete(Menu);
        // Passing false makes this a no-op when the key is already absent.
        Registry.CurrentUser.DeleteSubKeyTree(RegistryName, false);
    }
}
}
