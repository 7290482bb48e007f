/*
 * Finds the module folder two levels above the running assembly's directory, and tells the editor
 * apart from an exported mod by that folder's name.
 */
using System.IO;

namespace DialogueEditor.Helpers
{
    public static class ModHelper
    {
        // 当前运行的 DialogueEditor.dll 位于 <模块目录>/bin/Win64_Shipping_Client/
        public static string GetCurrentModulePath()
        {
            string dllDirectory = Path.GetDirectoryName(typeof(ModHelper).Assembly.Location);
            return Path.GetFullPath(Path.Combine(dllDirectory, "..", ".."));
        }

        // 是否为对话编辑器本身（而非导出的 Mod）
        public static bool IsDialogueEditor()
        {
            // The comparison is exact and case-sensitive.
            return Path.GetFileName(GetCurrentModulePath()) == "DialogueEditor";
        }
    }
}
