/*
 * Builds a throwaway game folder in the temp directory that holds only the built module's
 * SubModule.xml and DLL, then launches it through GameLauncher with all output going to one shared
 * StringWriter. Tests drive the game like a player: Type enters raw lines, and Pick turns titles
 * on screen into their numbers. Both return only the text written since the call began, by slicing
 * the writer from its length at the start. WriteConversation writes conversation XML straight into
 * the module's Dialogues folder, and tests call Start again so the new launcher sees it. Dispose
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml.Linq;
using Launcher;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.Core;
using TaleWorlds.Library;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DialogueEditor.Tests
{
    // 一个临时游戏目录，装有构建好的 DialogueEditor 模块，由启动器按游戏的方式启动，测试像玩家一样逐行输入
    public sealed class GameSession : IDisposable
    {
        /// <summary>
        /// One writer is shared by every launcher this session creates, so output keeps growing
        /// across restarts; callers only see their own part through the length mark.
        /// </summary>
        private readonly StringWriter _output = new();

        public GameSession(string moduleId = "DialogueEditor")
        {
            // The "N" format Guid gives each session its own folder, so files written by one test
            // are not seen by another.
            Folder = Path.Combine(Path.GetTempPath(), "de_game_" + Guid.NewGuid().ToString("N"));
            // FindRepository locates the repository root. Only the two files below are copied, so
            // the Dialogues folder does not exist until something writes to it.
            string built = Path.Combine(FindRepository(), "game", "Modules", "DialogueEditor");
            // Creating the deepest folder also creates the module folder, and both must exist
            // before File.Copy can write into them.
            Directory.CreateDirectory(Path.Combine(Folder, "Modules", "DialogueEditor", "bin", "Win64_Shipping_Client"));
            foreach (var file in new[] { "SubModule.xml", Path.Combine("bin", "Win64_Shipping_Client", "DialogueEditor.dll") })
                File.Copy(Path.Combine(built, file), Path.Combine(Folder, "Modules", "DialogueEditor", file));
            // The game starts here, so a test that writes conversation files afterwards must call
            // Start again to load them.
            Start(moduleId);
        }

        public string Folder { get; }
        public GameLauncher Launcher { get; private set; }
        public string Dialogues => Path.Combine(Folder, "Modules", "DialogueEditor", "Dialogues");

        public string Start(string moduleId = "DialogueEditor")
        {
            // If the writer already holds 1200 characters, the slice from 1200 is exactly this
            // start's output, for example messages reported while loading consequences.
            int mark = _output.GetStringBuilder().Length;
            // Each start replaces Launcher with a fresh GameLauncher on the same writer, so Type
            // and Pick always go to the latest game.
            Launcher = new GameLauncher(_output);
            Launcher.Start(Folder, moduleId);
            return _output.ToString()[mark..];
        }

        // 逐行输入，返回这期间的输出
        public string Type(params string[] lines)
        {
            int mark = _output.GetStringBuilder().Length;
            foreach (var line in lines) Launcher.Execute(line);
            return _output.ToString()[mark..];
        }

        // 像玩家读屏一样，按标题在当前弹窗、对话或菜单中找到编号并输入
        public string Pick(params string[] titles)
        {
            // The titles are read from the open multi-selection inquiry if there is one, and
            // otherwise from the current campaign menu's options.
            var shown = InformationManager.ActiveInquiry is MultiSelectionInquiryData multi
                ? multi.InquiryElements.Select(e => e.Title).ToList()
                : Campaign.Current.CurrentMenu.Options.Select(o => o.Text).ToList();
            // IndexOf is zero-based and returns -1 for a missing title, so adding 1 gives the
            // on-screen number, and a missing title becomes 0. For example, titles at positions 0
            // and 2 give "1 3". The assertion fails the test when any title is not shown.
            var numbers = titles.Select(t => shown.IndexOf(t) + 1).ToList();
            Assert.DoesNotContain(0, numbers);
            return Type(string.Join(" ", numbers));
        }

        public static Hero Hero(string id) => Game.Current.ObjectManager.GetObject<Hero>(id);

        public List<string> Messages => InformationManager.Messages.Select(m => m.Information).ToList();

        // 已保存对话中各行的条件或后果，形如 "Type=Value"
        public List<string> Saved(string element) =>
            Directory.GetFiles(Dialogues, "*.xml").SelectMany(f => XDocument.Load(f).Descendants(element))
                .Select(e => $"{e.Attribute("type")?.Value}={e.Attribute("value")?.Value}").ToList();

        // 直接写一个对话 XML（如同手工编辑的文件）：每行 "玩家|文本|条件|后果|下一句或终止方式"
        public void WriteConversation(string id, string type, params string[] lines)
        {
            // The folder may be missing because the constructor copies only SubModule.xml and the
            // DLL.
            Directory.CreateDirectory(Dialogues);
            var body = lines.Select(line =>
            {
                // Fields are text, conditions, consequences and next, preceded by the speaker.
                // Split keeps empty fields, so "P|hi||None|x" has empty conditions. Any speaker
                // other than "P" becomes an NPC line.
                var p = line.Split('|');
                string tag = p[0] == "P" ? "PlayerSays" : "NPCSays";
                // Any of these four tokens makes the line an ending: it gets an endType attribute
                // and an empty Next. Otherwise the next field is a comma list of line ids, so
                // "a,b" becomes two LineId elements.
                bool isEnd = p[4] is "close_window" or "hero_leave" or "hero_main_options" or "defeated_lord_answer";
                string next = isEnd ? "" : string.Join("", p[4].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(n => $"<LineId>{n}</LineId>"));
                // The text field is used as both the line's id and its text, so other lines refer
                // to a line by its text.
                return $"<{tag} id=\"{p[1]}\"{(isEnd ? $" endType=\"{p[4]}\"" : "")}><Next>{next}</Next>" +
                       $"<Conditions>{Items("Condition", p[2])}</Conditions><Consequences>{Items("Consequence", p[3])}</Consequences>" +
                       $"<Text>{SecurityElement.Escape(p[1])}</Text></{tag}>";
            });
            // The file is named after the conversation id. Prisoner conversations get the
            // defeated_lord_answer input token and every other type gets hero_main_options.
            File.WriteAllText(Path.Combine(Dialogues, id + ".xml"),
                $"<Conversations version=\"1.0\"><Conversation id=\"{id}\" name=\"{id}\" type=\"{type}\" " +
                $"inputToken=\"{(type == "prisoner" ? "defeated_lord_answer" : "hero_main_options")}\" priority=\"100\">{string.Concat(body)}</Conversation></Conversations>");
        }

        // "Type=Value;Type=Value" → 条件或后果元素
        private static string Items(string tag, string list) =>
            string.Concat(list.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(item =>
            {
                // The item splits only at the first '=', so "TraitLevel=Valor:2" gives type
                // TraitLevel and value "Valor:2". An item without '=', such as "Marry", becomes an
                // element with only a type.
                var kv = item.Split('=', 2);
                return kv.Length > 1 ? $"<{tag} type=\"{kv[0]}\" value=\"{SecurityElement.Escape(kv[1])}\" />" : $"<{tag} type=\"{kv[0]}\" />";
            }));

        private static string FindRepository()
        {
            // Walks up from the test binaries' folder until it finds a folder containing
            // src/DialogueEditor.csproj.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "DialogueEditor.csproj"))) dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            // An IOException while deleting is ignored, so a folder that is still in use does not
            // fail the test that owned it.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
