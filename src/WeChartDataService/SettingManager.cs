/*
 * Gives read-only access to the file paths and max-time settings in setting.ini, found in the
 * executable's folder. Every property reads the "Path" section under a key equal to its own name.
 * Each access re-reads the file through iniFile.GetValue, so edits to the file take effect without
 * a restart. A key that is missing gives an empty string.
 */
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ZHWYKJ.Tool;

namespace CalroLix
{
    public class SettingManager
    {
        /// <summary>
        /// Application.StartupPath is the folder of the executable, so the file is found there
        /// whatever the working directory is.
        /// </summary>
        private iniFile ini = new iniFile(Application.StartupPath + "\\setting.ini");

        public string FfmpegPath { get { return Get(); } }
        public string FileBranchPath { get { return Get(); } }
        public string FileChanpinPath { get { return Get(); } }
        public string FileAllInfoPath { get { return Get(); } }
        public string FileGardenPath { get { return Get(); } }
        public string FileProductPath { get { return Get(); } }
        public string ImageGardenProductPath { get { return Get(); } }
        public string ImageSPPath { get { return Get(); } }
        public string ImageRefundPath { get { return Get(); } }
        public string ImageEvelatePath { get { return Get(); } }
        public string MaxTimeBranch { get { return Get(); } }
        public string MaxTimeChanPin { get { return Get(); } }
        public string MaxTimeAllInfo { get { return Get(); } }
        public string MaxTimeGarden { get { return Get(); } }
        public string MaxTimeProduct { get { return Get(); } }
        public string MaxTimeImageGardenProduct { get { return Get(); } }
        public string MaxTimeImageSP { get { return Get(); } }
        public string MaxTimeImageRefund { get { return Get(); } }
        public string MaxTimeImageEvelate { get { return Get(); } }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the getter of FfmpegPath looks
        /// up key "FfmpegPath". Renaming a property silently changes the key it reads. The MaxTime
        /// values come back as unparsed strings.
        /// </summary>
        private string Get([CallerMemberName] string key = "")
        {
            return ini.GetValue("Path", key);
        }
    }
}
