using System;
using System.IO;
using System.Xml.Serialization;

namespace DesktopInk
{
    /// <summary>
    /// The parent save root and the folder that captures go to.
    /// </summary>
    public class WorkspaceSettings
    {
        public string Root = null;
        public string Target = null;
    }

    /// <summary>
    /// workspace.xml: the settings of the capture folders, written to the config path it is given.
    /// </summary>
    public class WorkspaceStore
    {
        const string IdFile = ".desktopink-folder-id";
        readonly string config;
        public WorkspaceSettings Settings = new WorkspaceSettings();

        public WorkspaceStore(string config)
        {
            this.config = config;
            if (File.Exists(config)) using (FileStream s = File.OpenRead(config)) Settings = (WorkspaceSettings)new XmlSerializer(typeof(WorkspaceSettings)).Deserialize(s);
        }

        /// <summary>
        /// Sets the root and makes its first folder, フォルダー1, the target. An existing フォルダー1 is
        /// reused.
        /// </summary>
        public void Initialize(string root)
        {
            Settings.Root = root;
            Select(CreateFolder("フォルダー1"));
        }

        /// <summary>
        /// A folder under the root with its id file; returns its path.
        /// </summary>
        public string CreateFolder(string name)
        {
            string folder = Path.Combine(Settings.Root, name), id = Path.Combine(folder, IdFile);
            Directory.CreateDirectory(folder);
            if (!File.Exists(id)) File.WriteAllText(id, Guid.NewGuid().ToString("N"));
            return folder;
        }

        public void Select(string folder)
        {
            Settings.Target = folder;
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            using (FileStream s = File.Create(config)) new XmlSerializer(typeof(WorkspaceSettings)).Serialize(s, Settings);
        }

        public string RequireTarget()
        {
            if (Settings.Target == null || !Directory.Exists(Settings.Target)) throw new IOException("保存先フォルダーが見つかりません。フォルダーを選び直してください。");
            return Settings.Target;
        }
    }
}
