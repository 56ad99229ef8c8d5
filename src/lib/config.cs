/*
 * Loads the settings the first time Instance is called, from config.json in the folder of the
 * running assembly, and hands every later caller that same object. The constants are fixed names
 * that sit beside the loaded values. If config.json is absent, the first call throws, and a later
 * call tries the read again.
 */
using Newtonsoft.Json;
using System.IO;
using System.Reflection;

namespace GARSATO.CoDesign.lib
{
    /// <summary>
    /// Settings read once from config.json beside the plug-in assembly. A relative RootFolder is
    /// taken from the plug-in's folder.
    /// </summary>
    public class config
    {
        public const string TempFolderName = "GARSATO_Temps";
        public const string SignLayerName = "SIGN";
        public const string RemarkLayerName = "批阅";
        public const string SignBlockLayerName = "SIGNBLOCK";

        public string WebHost { get; set; }
        public string ServiceHost { get; set; }
        public string FtpHost { get; set; }
        public int FtpPort { get; set; }
        public string FtpUser { get; set; }
        public string FtpPassword { get; set; }
        public string RootFolder { get; set; }
        public int PathType { get; set; }
        public string BadChars { get; set; }

        private static config instance;

        public static config Instance()
        {
            if (instance == null)
            {
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                config c = JsonConvert.DeserializeObject<config>(File.ReadAllText(Path.Combine(path, "config.json")));
                // Path.Combine returns RootFolder unchanged when it is already absolute, so
                // "D:\files" stays "D:\files", while "files" becomes the assembly's folder
                // followed by "\files".
                c.RootFolder = Path.Combine(path, c.RootFolder);
                instance = c;
            }
            return instance;
        }
    }
}
