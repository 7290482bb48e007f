// 骑马与砍杀2：霸主（Mount & Blade II: Bannerlord）游戏程序的替身：加载模块、运行小型战役，
// 显示菜单、弹窗、部队界面与对话，并接受逐行输入的命令。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace Launcher
{
    public class GameLauncher
    {
        private readonly TextWriter _out;
        private int _printedMessages;
        private string _token;
        private List<ConversationSentence> _playerOptions;

        public GameLauncher(TextWriter output)
        {
            _out = output;
        }

        public CampaignGameStarter Starter { get; private set; }
        public System.Reflection.Assembly ModuleAssembly { get; private set; }
        public bool HasQuit { get; private set; }
        public bool InConversation => _token != null;

        // 按游戏的方式启动模块：读取 SubModule.xml，加载其 DLL，创建子模块，开始战役并打开城镇菜单
        public void Start(string gameFolder, string moduleId)
        {
            BasePath.Name = Path.GetFullPath(gameFolder);
            InformationManager.Reset();
            _printedMessages = 0;
            _token = null;

            string modulePath = Path.Combine(BasePath.Name, "Modules", moduleId);
            var subModule = XDocument.Load(Path.Combine(modulePath, "SubModule.xml")).Descendants("SubModule").First();
            string dllName = subModule.Element("DLLName").Attribute("value").Value;
            string classType = subModule.Element("SubModuleClassType").Attribute("value").Value;
            // 每个模块一个加载上下文，游戏程序集（TaleWorlds）与启动器共用
            ModuleAssembly = new AssemblyLoadContext(moduleId).LoadFromAssemblyPath(Path.Combine(modulePath, "bin", "Win64_Shipping_Client", dllName));
            var module = (MBSubModuleBase)Activator.CreateInstance(ModuleAssembly.GetType(classType, true));

            module.OnBeforeInitialModuleScreenSetAsRoot();

            var campaign = new Campaign();
            Campaign.Current = campaign;
            Game.Current = new Game(campaign, new MBObjectManager());
            World.Build(campaign, Game.Current.ObjectManager);
            Starter = new CampaignGameStarter();
            module.OnGameStart(Game.Current, Starter);
            foreach (var behavior in Starter.Behaviors) behavior.RegisterEvents();
            Starter.AddGameMenu("town", $"你身在{Hero.MainHero.CurrentSettlement.Name}。", null);
            campaign.SessionLaunchedEvent.Invoke(Starter);
            GameMenu.SwitchToMenu("town");
            Show();
        }

        // 执行一行输入，然后显示当前画面
        public void Execute(string line)
        {
            line = line.Trim();
            try
            {
                if (!RunCommand(line)) Answer(line);
                if (InConversation && InformationManager.ActiveInquiry == null && _playerOptions == null) Advance();
            }
            catch (Exception e) when (e is InvalidOperationException or FormatException or ArgumentException or KeyNotFoundException or IndexOutOfRangeException)
            {
                _out.WriteLine($"无效输入：{e.Message}");
            }
            if (!HasQuit) Show();
        }

        private bool RunCommand(string line)
        {
            if (InformationManager.ActiveInquiry is TextInquiryData) return false;
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string arg = words.Length > 1 ? words[1] : null;
            switch (words.FirstOrDefault())
            {
                case "quit": HasQuit = true; return true;
                case "hero": ShowHero(Find<Hero>(arg)); return true;
                case "clan": ShowClan(Find<Clan>(arg)); return true;
                case "settlement":
                    var settlement = Find<Settlement>(arg);
                    _out.WriteLine($"{settlement.Name}（{settlement.StringId}）：所有者 {settlement.OwnerClan?.Name}");
                    return true;
                case "party": ShowParty(MobileParty.MainParty); return true;
                case "talk": StartConversation(Find<Hero>(arg), words.Length > 2 ? words[2] : "hero_main_options"); return true;
                default: return false;
            }
        }

        private static T Find<T>(string id) where T : MBObjectBase =>
            Game.Current.ObjectManager.GetObject<T>(id) ?? throw new KeyNotFoundException($"找不到 {id}");

        private void Answer(string line)
        {
            if (Game.Current.GameStateManager.ActiveState is PartyState partyState)
            {
                AnswerPartyScreen(partyState.PartyScreenLogic, line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                return;
            }
            switch (InformationManager.ActiveInquiry)
            {
                case TextInquiryData:
                    if (line == "cancel") InformationManager.CancelInquiry();
                    else InformationManager.AnswerText(line);
                    return;
                case InquiryData:
                    if (line != "yes" && line != "no") throw new FormatException("请输入 yes 或 no");
                    InformationManager.Answer(line == "yes");
                    return;
                case MultiSelectionInquiryData multi:
                    if (line == "cancel") InformationManager.CancelInquiry();
                    else InformationManager.AnswerSelection(ParseNumbers(line).Select(n => multi.InquiryElements[n - 1]).ToList());
                    return;
            }
            if (InConversation)
            {
                if (line == "leave") EndConversation();
                else ChoosePlayerLine(_playerOptions[ParseNumbers(line).Single() - 1]);
                return;
            }
            var option = VisibleOptions(Campaign.Current.CurrentMenu)[ParseNumbers(line).Single() - 1];
            option.Consequence?.Invoke(new MenuCallbackArgs());
        }

        private static List<int> ParseNumbers(string line) =>
            line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();

        private void AnswerPartyScreen(PartyScreenLogic logic, string[] words)
        {
            switch (words.FirstOrDefault())
            {
                case "move":
                case "back":
                    var troop = Find<CharacterObject>(words[1]);
                    var side = words[0] == "move" ? PartyScreenLogic.PartyRosterSide.Left : PartyScreenLogic.PartyRosterSide.Right;
                    if (!logic.TransferTroop(troop, int.Parse(words[2]), side)) _out.WriteLine("无法转移该部队。");
                    return;
                case "done":
                    Game.Current.GameStateManager.PopState();
                    logic.DoneLogic();
                    return;
                case "cancel":
                    Game.Current.GameStateManager.PopState();
                    logic.Cancel();
                    return;
                default:
                    throw new FormatException("部队界面命令：move 兵种ID 数量 / back 兵种ID 数量 / done / cancel");
            }
        }

        private static List<GameMenuOption> VisibleOptions(GameMenu menu) =>
            menu.Options.Where(o => o.Condition == null || o.Condition(new MenuCallbackArgs())).ToList();

        // 对话：在当前标记处，条件成立且优先级最高的 NPC 句先说；否则列出条件成立的玩家句
        public void StartConversation(Hero hero, string token)
        {
            Campaign.Current.OneToOneConversationHero = hero;
            _token = token;
            _playerOptions = null;
            _out.WriteLine($"== 与 {hero.Name} 对话 ==");
            Advance();
        }

        private void Advance()
        {
            while (InConversation && InformationManager.ActiveInquiry == null)
            {
                if (_token == "close_window" || _token == "hero_leave")
                {
                    EndConversation();
                    return;
                }
                var candidates = Starter.Sentences.Where(s => s.InputToken == _token).OrderByDescending(s => s.Priority).ToList();
                var npcLine = candidates.FirstOrDefault(s => !s.IsPlayer && (s.Condition == null || s.Condition()));
                if (npcLine != null)
                {
                    _out.WriteLine($"{Hero.OneToOneConversationHero.Name}：{npcLine.Text}");
                    npcLine.Consequence?.Invoke();
                    _token = npcLine.OutputToken;
                    continue;
                }
                var playerLines = candidates.Where(s => s.IsPlayer && (s.Condition == null || s.Condition())).ToList();
                if (playerLines.Count == 0)
                {
                    EndConversation();
                    return;
                }
                _playerOptions = playerLines;
                return;
            }
        }

        private void ChoosePlayerLine(ConversationSentence sentence)
        {
            _out.WriteLine($"你：{sentence.Text}");
            _playerOptions = null;
            sentence.Consequence?.Invoke();
            _token = sentence.OutputToken;
        }

        private void EndConversation()
        {
            _out.WriteLine("== 对话结束 ==");
            _token = null;
            _playerOptions = null;
            Campaign.Current.OneToOneConversationHero = null;
        }

        // 显示当前画面：部队界面、弹窗、对话或菜单
        private void Show()
        {
            foreach (var message in InformationManager.Messages.Skip(_printedMessages))
                _out.WriteLine($"[{ColorName(message.Color)}] {message.Information}");
            _printedMessages = InformationManager.Messages.Count;

            if (Game.Current.GameStateManager.ActiveState is PartyState partyState)
            {
                var data = partyState.PartyScreenLogic.Data;
                _out.WriteLine($"== 部队界面：{data.Header} ==");
                ShowRoster($"左侧 {data.LeftPartyName}", data.LeftMemberRoster.Troops);
                ShowRoster($"右侧 {data.RightPartyName}（上限 {data.RightPartyMembersSizeLimit}）", data.RightMemberRoster.Troops);
                _out.WriteLine("（move 兵种ID 数量 / back 兵种ID 数量 / done / cancel）");
                return;
            }
            switch (InformationManager.ActiveInquiry)
            {
                case TextInquiryData text:
                    _out.WriteLine($"== 输入：{text.TitleText} ==");
                    _out.WriteLine(text.Text);
                    if (!string.IsNullOrEmpty(text.DefaultInputText)) _out.WriteLine($"（当前：{text.DefaultInputText}）");
                    _out.WriteLine("（输入文字，cancel 取消）");
                    return;
                case InquiryData inquiry:
                    _out.WriteLine($"== 询问：{inquiry.TitleText} ==");
                    _out.WriteLine(inquiry.Text);
                    _out.WriteLine($"（yes {inquiry.AffirmativeText} / no {inquiry.NegativeText}）");
                    return;
                case MultiSelectionInquiryData multi:
                    _out.WriteLine($"== 选择：{multi.TitleText} ==");
                    _out.WriteLine(multi.DescriptionText);
                    ShowNumbered(multi.InquiryElements.Select(e => e.Title));
                    _out.WriteLine($"（输入 {multi.MinSelectableOptionCount} 到 {multi.MaxSelectableOptionCount} 个编号，cancel 取消）");
                    return;
            }
            if (InConversation)
            {
                ShowNumbered(_playerOptions.Select(s => s.Text));
                _out.WriteLine("（输入编号选择，leave 离开）");
                return;
            }
            var menu = Campaign.Current.CurrentMenu;
            _out.WriteLine($"== 菜单：{menu.StringId} ==");
            _out.WriteLine(menu.Text);
            ShowNumbered(VisibleOptions(menu).Select(o => o.Text));
        }

        private void ShowNumbered(IEnumerable<string> items)
        {
            int i = 1;
            foreach (var item in items) _out.WriteLine($"  {i++}. {item}");
        }

        private void ShowRoster(string title, IEnumerable<TaleWorlds.CampaignSystem.Roster.TroopRosterElement> troops)
        {
            _out.WriteLine(title + "：");
            foreach (var troop in troops) _out.WriteLine($"  {troop.Character.StringId} {troop.Character.Name} x{troop.Number}");
        }

        private static string ColorName(Color color) =>
            color == Colors.Red ? "红" : color == Colors.Green ? "绿" : color == Colors.Yellow ? "黄" : "白";

        private void ShowHero(Hero hero)
        {
            _out.WriteLine($"{hero.Name}（{hero.StringId}）：金币 {hero.Gold}，与玩家关系 {Hero.MainHero.GetRelation(hero)}，配偶 {hero.Spouse?.Name.ToString() ?? "无"}，" +
                $"{(hero.IsAlive ? "存活" : "死亡")}，家族 {hero.Clan?.Name.ToString() ?? "无"}");
            var skills = Game.Current.ObjectManager.GetObjectTypeList<SkillObject>()
                .Where(s => hero.GetSkillValue(s) > 0 || hero.HeroDeveloper.GetSkillXp(s) > 0)
                .Select(s => $"{s.Name} {hero.GetSkillValue(s)}（经验 {hero.HeroDeveloper.GetSkillXp(s)}）");
            _out.WriteLine($"  技能：{string.Join("，", skills)}");
            _out.WriteLine($"  属性点 {hero.HeroDeveloper.UnspentAttributePoints}，专精点 {hero.HeroDeveloper.UnspentFocusPoints}，" +
                $"特技：{string.Join("，", hero.HeroDeveloper.Perks.Select(p => p.Name))}");
        }

        private void ShowClan(Clan clan)
        {
            _out.WriteLine($"{clan.Name}（{clan.StringId}）：领袖 {clan.Leader?.Name}，王国 {clan.Kingdom?.Name.ToString() ?? "无"}，" +
                $"声望 {clan.Renown}，影响力 {clan.Influence}，等级 {clan.Tier}");
        }

        private void ShowParty(MobileParty party)
        {
            _out.WriteLine($"部队：{string.Join("，", party.MemberRoster.Troops.Select(t => $"{t.Character.Name} x{t.Number}"))}");
            _out.WriteLine($"物品：{string.Join("，", party.ItemRoster.Select(i => $"{i.EquipmentElement.Item.Name} x{i.Amount}"))}");
            _out.WriteLine($"位置：{party.Position2D}");
        }
    }
}
