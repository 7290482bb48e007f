/*
 * Exports the editor as a separate game module under the game's Modules folder, copying this
 * module's DLL and Dialogues folder and writing a new SubModule.xml. Source paths are worked out
 * once in the constructor from the "DialogueEditor" module folder. ExportMod runs the steps in a
 * fixed order: it prepares the module folder, creates the bin path, copies the DLL, copies the
 * dialogues and writes the manifest. It reports every outcome through its callback and does not
 * throw. An existing folder with the same name is replaced only if its manifest carries the
 * MakeTool marker that GenerateSubModuleXml writes, so a module exported earlier can be exported
 * again.
 */
using System;
using System.IO;
using System.Xml;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ModuleManager;

namespace DialogueEditor.Managers
{
    public class ModExporter
    {
        private const string DialoguesFolder = "Dialogues";
        private const string BinFolder = "bin";
        private const string PlatformFolder = "Win64_Shipping_Client";
        private const string DllName = "DialogueEditor.dll";
        private const string SubModuleXml = "SubModule.xml";
        /// <summary>
        /// Written as the exported module's Version value.
        /// </summary>
        private const string ModuleVersion = "v1.0.0";

        private readonly string _sourceModulePath;
        private readonly string _sourceDialoguesPath;
        private readonly string _sourceDllPath;

        public ModExporter()
        {
            _sourceModulePath = ModuleHelper.GetModuleFullPath("DialogueEditor");
            _sourceDialoguesPath = Path.Combine(_sourceModulePath, DialoguesFolder);
            // Example: <DialogueEditor module>/bin/Win64_Shipping_Client/DialogueEditor.dll.
            _sourceDllPath = Path.Combine(_sourceModulePath, BinFolder, PlatformFolder, DllName);
        }

        /// <summary>
        /// The callback gets (true, path message) on success or (false, localized error). The
        /// IOException raised by CreateModDirectory and the FileNotFoundException from CopyDll both
        /// land in the IOException branch, so their text appears after the file-operation-failed
        /// prefix.
        /// </summary>
        public void ExportMod(string modName, Action<bool, string> callback)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(modName))
                {
                    callback(false, new TextObject("{=DE_empty_mod_name}模组名称不能为空。").ToString());
                    return;
                }

                // This runs first because it may delete and recreate the folder that every later
                // step writes into.
                string modDirectory = CreateModDirectory(modName);
                string binDirectory = CreateBinDirectory(modDirectory);

                CopyDll(binDirectory);
                CopyDialogues(modDirectory);
                GenerateSubModuleXml(modDirectory, modName);

                callback(true, new TextObject("{=DE_export_success}模组已成功导出至 {PATH}。请在游戏中启用 {MODNAME}。")
                    .SetTextVariable("PATH", modDirectory)
                    .SetTextVariable("MODNAME", modName).ToString());
            }
            catch (UnauthorizedAccessException ex)
            {
                callback(false, new TextObject("{=DE_access_denied}访问被拒绝：{ERROR}")
                    .SetTextVariable("ERROR", ex.Message).ToString());
            }
            catch (IOException ex)
            {
                callback(false, new TextObject("{=DE_io_error}文件操作失败：{ERROR}")
                    .SetTextVariable("ERROR", ex.Message).ToString());
            }
            catch (Exception ex)
            {
                callback(false, new TextObject("{=DE_export_failed}导出失败：{ERROR}")
                    .SetTextVariable("ERROR", ex.Message).ToString());
            }
        }

        private string CreateModDirectory(string modName)
        {
            // Example: modName "MyDialogueMod" gives <game root>/Modules/MyDialogueMod.
            string modDirectory = Path.Combine(BasePath.Name, "Modules", modName);
            if (Directory.Exists(modDirectory))
            {
                // 只覆盖本编辑器导出过的模组（SubModule.xml 中 MakeTool 为 DialogueEditor），编辑器自身与其它模组不删除
                string subModulePath = Path.Combine(modDirectory, SubModuleXml);
                var subModule = new XmlDocument();
                // With no SubModule.xml the document stays empty, the lookup below returns null
                // and the folder counts as foreign. That also covers a folder left without a
                // manifest by an export that failed before its last step.
                if (File.Exists(subModulePath)) subModule.Load(subModulePath);
                if (subModule.SelectSingleNode("Module/MakeTool/@value")?.Value != "DialogueEditor")
                {
                    throw new IOException(new TextObject("{=DE_mod_exists}已有同名模组 {MODNAME}，它不是由对话编辑器导出的，不会被覆盖。")
                        .SetTextVariable("MODNAME", modName).ToString());
                }
                // Deletes recursively, so files that an earlier export left in the folder do not
                // carry over.
                Directory.Delete(modDirectory, true);
            }

            Directory.CreateDirectory(modDirectory);
            return modDirectory;
        }

        private string CreateBinDirectory(string modDirectory)
        {
            // Example: <mod>/bin/Win64_Shipping_Client, created together with bin in one call.
            string binDirectory = Path.Combine(modDirectory, BinFolder, PlatformFolder);
            Directory.CreateDirectory(binDirectory);
            return binDirectory;
        }

        private void CopyDll(string binDirectory)
        {
            // A missing source DLL ends the export here, after the module folder has already been
            // created.
            if (!File.Exists(_sourceDllPath))
            {
                throw new FileNotFoundException(new TextObject("{=DE_dll_not_found}未找到 DLL 文件：{PATH}")
                    .SetTextVariable("PATH", _sourceDllPath).ToString());
            }

            File.Copy(_sourceDllPath, Path.Combine(binDirectory, DllName), true);
        }

        private void CopyDialogues(string modDirectory)
        {
            string destDialoguesPath = Path.Combine(modDirectory, DialoguesFolder);
            // Without a source Dialogues folder the export still succeeds but contains no
            // conversations, and a yellow warning is shown.
            if (Directory.Exists(_sourceDialoguesPath))
            {
                CopyDirectory(_sourceDialoguesPath, destDialoguesPath);
            }
            else
            {
                Directory.CreateDirectory(destDialoguesPath);
                InformationManager.DisplayMessage(new InformationMessage(
                    new TextObject("{=DE_no_dialogues}未找到对话文件，已创建空的 Dialogues 目录。").ToString(),
                    Colors.Yellow));
            }
        }

        private void GenerateSubModuleXml(string modDirectory, string modName)
        {
            string subModulePath = Path.Combine(modDirectory, SubModuleXml);
            // The manifest is written as indented UTF-8.
            var settings = new XmlWriterSettings
            {
                Encoding = System.Text.Encoding.UTF8,
                Indent = true
            };

            using XmlWriter writer = XmlWriter.Create(subModulePath, settings);
            // The using declaration disposes the writer when the method returns, which flushes the
            // file, so every element must be written before that point.
            writer.WriteStartDocument();
            writer.WriteStartElement("Module");

            // Module Metadata
            writer.WriteStartElement("Name");
            writer.WriteAttributeString("value", modName);
            writer.WriteEndElement();

            writer.WriteStartElement("Id");
            writer.WriteAttributeString("value", modName);
            writer.WriteEndElement();

            writer.WriteStartElement("Version");
            writer.WriteAttributeString("value", ModuleVersion);
            writer.WriteEndElement();

            writer.WriteStartElement("SingleplayerModule");
            writer.WriteAttributeString("value", "true");
            writer.WriteEndElement();

            writer.WriteStartElement("MultiplayerModule");
            writer.WriteAttributeString("value", "false");
            writer.WriteEndElement();

            // This marker is what CreateModDirectory checks before it overwrites a folder, so
            // changing either side stops re-export of earlier modules.
            writer.WriteStartElement("MakeTool");
            writer.WriteAttributeString("value", "DialogueEditor");
            writer.WriteEndElement();

            // Dependencies
            writer.WriteStartElement("DependedModules");
            // The exported module declares these five module Ids as dependencies.
            foreach (var dependency in new[] { "Native", "SandBoxCore", "Sandbox", "CustomBattle", "StoryMode" })
            {
                writer.WriteStartElement("DependedModule");
                writer.WriteAttributeString("Id", dependency);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            // SubModule
            writer.WriteStartElement("SubModules");
            writer.WriteStartElement("SubModule");

            // The sub-module points at the same DLL and entry class as the editor, so the exported
            // module runs the editor's code with the copied Dialogues folder.
            writer.WriteStartElement("Name");
            writer.WriteAttributeString("value", "DialogueEditor");
            writer.WriteEndElement();

            writer.WriteStartElement("DLLName");
            writer.WriteAttributeString("value", DllName);
            writer.WriteEndElement();

            writer.WriteStartElement("SubModuleClassType");
            writer.WriteAttributeString("value", "DialogueEditor.SubModule");
            writer.WriteEndElement();

            // Tags
            writer.WriteStartElement("Tags");
            writer.WriteStartElement("Tag");
            writer.WriteAttributeString("key", "DedicatedServerType");
            writer.WriteAttributeString("value", "none");
            writer.WriteEndElement();
            writer.WriteStartElement("Tag");
            writer.WriteAttributeString("key", "IsNoRenderModeSupported");
            writer.WriteAttributeString("value", "false");
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteEndElement(); // SubModule
            writer.WriteEndElement(); // SubModules
            writer.WriteEndElement(); // Module
            writer.WriteEndDocument();
        }

        /// <summary>
        /// Copies recursively, depth first, and overwrites same-named files; the destination is
        /// freshly created, so no older files remain in it.
        /// </summary>
        private void CopyDirectory(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(destDir);

            foreach (string file in Directory.GetFiles(sourceDir))
            {
                File.Copy(file, Path.Combine(destDir, Path.GetFileName(file)), true);
            }

            foreach (string subDir in Directory.GetDirectories(sourceDir))
            {
                CopyDirectory(subDir, Path.Combine(destDir, Path.GetFileName(subDir)));
            }
        }
    }
}
