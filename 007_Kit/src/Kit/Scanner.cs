/*
 * Holds plain records for suspicious-software rules, which carry family, key list, risk and note,
 * and for startup items found in tasks, folders or registry values.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace Kit {
    // 流氓特征规则
    public class RogueRule {
        public string Family = "";
        public string[] Keys = new string[0];
        public int Risk = 1;
        public string Note = "";
    }
    public class StartupItem {
        public bool IsTask, IsFolder;
        public string Name = "", Command = "", Location = "", HiveText = "", ViewText = "", RegPath = "", ValueName = "";
        public string Family = "";
        public int Risk = 0;
    }
}
