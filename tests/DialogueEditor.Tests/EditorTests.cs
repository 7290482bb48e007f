using System.IO;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Library;
using Xunit;

namespace DialogueEditor.Tests
{
    // 编辑器的各项工作，从城镇菜单像玩家一样输入
    public class EditorTests
    {
        private static GameSession NewConversation(params string[] lines)
        {
            var game = new GameSession();
            game.Pick("打开对话编辑器");
            game.Pick("创建新对话");
            foreach (var line in lines)
            {
                game.Pick(line.StartsWith("NPC:") ? "添加NPC回复" : "添加玩家对话");
                game.Type(line.Replace("NPC:", ""));
            }
            return game;
        }

        private static void LinkAllToEnd(GameSession game, string end = "结束对话（关闭窗口）")
        {
            game.Pick("连接对话");
            game.Pick("全局连接模式（一次性连接所有对话）");
            while (InformationManager.ActiveInquiry != null) game.Pick(end);
        }

        private static string Save(GameSession game, string name = "测试对话")
        {
            game.Pick("保存对话");
            return game.Type(name);
        }

        [Fact]
        public void CreatingAddsPlayerLinesAndNpcRepliesAndRefusesEmptyText()
        {
            using var game = NewConversation("你好", "NPC:欢迎");
            string output = game.Type("2", "");

            Assert.Contains("对话内容不能为空！", output);
            Assert.Contains("当前对话状态：玩家对话数=1，NPC回复数=1", game.Messages);
        }

        [Fact]
        public void ConditionEditorSetsEveryFormOfCondition()
        {
            using var game = NewConversation("你好");
            game.Pick("设置条件");
            game.Pick("你好（玩家对话）");
            game.Pick("指定NPC（选择英雄）"); game.Pick("艾拉");
            game.Pick("性别"); game.Pick("女性");
            game.Pick("NPC婚姻状态"); game.Pick("已婚");
            game.Pick("NPC特质等级"); game.Pick("勇气"); game.Type("2");
            game.Pick("NPC技能等级"); game.Pick("领袖"); game.Type("100");
            game.Pick("NPC所属派系"); game.Pick("北方帝国");
            game.Pick("拥有特定物品"); game.Pick("双手战斧");
            game.Pick("距离特定定居点距离"); game.Pick("泰瑞城"); game.Type("5");
            game.Pick("是否在特定部队中"); game.Pick("卢孔 的部队");
            game.Pick("指定定居点被攻占"); game.Pick("巴尔加城");
            game.Pick("指定领主死亡"); game.Pick("马库斯");
            game.Pick("指定派系领主死亡"); game.Pick("卢孔 (北方帝国)");
            game.Pick("最低年龄"); game.Type("30");
            Assert.Contains("条件类型 MinAge 已存在（当前值：30）。是否替换？", game.Pick("最低年龄"));
            game.Type("yes", "40");
            game.Pick("玩家部队拥有特定士兵");
            Assert.Contains("empire_recruit 帝国新兵 x95", game.Type("move empire_recruit 5"));
            game.Type("done");
            game.Pick("完成设置");
            LinkAllToEnd(game);
            Save(game);

            Assert.Equal(new[]
            {
                "HeroId=lady_ira", "Gender=Female", "IsMarried=true", "TraitLevel=Valor:2", "SkillLevel=Leadership:100", "FactionMember=empire",
                "HasSpecificItem=battle_axe", "DistanceFromSettlement=town_empire:5", "IsInParty=party_lucon", "SettlementCaptured=town_sturgia",
                "LordDead=lord_marcus", "FactionLeaderDead=lord_lucon", "MinAge=40", "PlayerHasTroop=empire_recruit:5"
            }, game.Saved("Condition"));
        }

        // 输入被拒或取消后回到类型菜单，可继续设置
        [Theory]
        [InlineData("设置条件", "最低年龄", "abc", "值必须为整数！")]
        [InlineData("设置条件", "一年中的第几天", "85", "一年中的天数必须在1到84之间！")]
        [InlineData("设置条件", "最低财富", "", "条件值不能为空！")]
        [InlineData("设置条件", "NPC特质等级>勇气", "3", "特质等级必须在-2到2之间！")]
        [InlineData("设置条件", "NPC技能等级>领袖", "331", "技能等级必须在0到330之间！")]
        [InlineData("设置条件", "距离特定定居点距离>泰瑞城", "-1", "距离必须为非负数！")]
        [InlineData("设置后果", "玩家给予NPC金币", "-5", "金币数量必须为正数！")]
        [InlineData("设置后果", "调整好感度", "很多", "请输入有效的数字！")]
        [InlineData("设置后果", "增加专精点", "0", "点数必须为正整数！")]
        [InlineData("设置后果", "增加技能经验>魅力", "0", "经验值必须为正数！")]
        [InlineData("设置后果", "赠送高价值物品", "0", "物品价值必须为正数！")]
        [InlineData("设置后果", "自定义消息", "", "后果值不能为空！")]
        [InlineData("设置后果", "更改定居点所有者>西沃城堡", "cancel", "")]
        public void RefusedOrCancelledValuesBringTheTypeMenuBack(string editor, string picks, string value, string message)
        {
            using var game = NewConversation("你好");
            game.Pick(editor);
            game.Pick("你好（玩家对话）");
            foreach (var pick in picks.Split('>')) game.Pick(pick);

            string output = game.Type(value);
            Assert.Contains(message, output);
            Assert.Contains(editor == "设置条件" ? "== 选择：选择条件类型 ==" : "== 选择：选择后果类型 ==", output);
        }

        [Fact]
        public void ConsequenceEditorAddsEveryFormOfConsequence()
        {
            using var game = NewConversation("你好");
            game.Pick("设置后果");
            game.Pick("你好（玩家对话）");
            game.Pick("与对话者结婚");
            game.Pick("添加物品"); game.Pick("长矛");
            game.Pick("增加技能经验"); game.Pick("魅力"); game.Type("500");
            game.Pick("传送玩家"); game.Pick("巴尔加城");
            game.Pick("添加士兵到队伍"); game.Type("move empire_infantry 3", "done");
            game.Pick("部队失去士兵"); game.Type("move sturgian_warrior 2", "done");
            game.Pick("更改定居点所有者"); game.Pick("西沃城堡"); game.Pick("玩家家族");
            game.Pick("解锁特技"); game.Pick("鉴定师");
            game.Pick("增加属性点"); game.Type("2");
            game.Pick("指定派系的领主死亡"); game.Pick("斯特吉亚");
            game.Pick("指定领主死亡"); game.Pick("马库斯");
            game.Pick("指定派系的领主成为贵族"); game.Pick("北方帝国"); game.Pick("斯特吉亚");
            game.Pick("批量定居点划分给指定派系"); game.Pick("村庄"); game.Pick("灰狼佣兵团");
            game.Pick("英雄加入玩家家族"); game.Pick("索拉 (索拉家族) - 领袖");
            game.Pick("指定领主继任领袖"); game.Pick("艾拉 (卢孔家族)");
            game.Pick("调整好感度"); game.Type("-5");
            game.Pick("完成设置");
            LinkAllToEnd(game);
            Save(game);

            Assert.Equal(new[]
            {
                "None=", "Marry=", "AddItem=spear", "AddSkillExperience=Charm:500", "TeleportPlayer=town_sturgia", "AddTroopToParty=empire_infantry:3",
                "RemoveTroopFromParty=sturgian_warrior:2", "ChangeSettlementOwner=castle_empire:player_clan", "UnlockPerk=TradeAppraiser",
                "AddAttributePoint=2", "KillFactionLord=sturgia", "KillLord=lord_marcus", "MakeLordNoble=empire:sturgia",
                "TransferSettlementsBulk=Village:clan_mercenaries", "JoinPlayerClan=lady_sora", "MakeLordLeader=lady_ira", "ChangeRelation=-5"
            }, game.Saved("Consequence"));
        }

        [Fact]
        public void GlobalLinkingChainsPlayerAndNpcLinesAndSaveWritesTheXml()
        {
            using var game = NewConversation("你好", "NPC:欢迎", "再见");
            game.Pick("连接对话");
            game.Pick("全局连接模式（一次性连接所有对话）");
            game.Pick("欢迎（NPC回复）");
            game.Pick("结束对话（英雄离开）");
            game.Pick("再见（玩家对话）");
            string output = Save(game);

            string file = Directory.GetFiles(game.Dialogues).Single();
            Assert.Contains($"对话已保存至 {file}！", output);
            string xml = File.ReadAllText(file);
            Assert.Contains("name=\"测试对话\"", xml);
            Assert.Contains("endType=\"hero_leave\"", xml);
            Assert.Equal(2, xml.Split("<LineId>").Length - 1);
        }

        [Fact]
        public void SingleLinkingAddsLinksToAnNpcReplyUntilCancelledAndResetClearsAllLinks()
        {
            using var game = NewConversation("你好", "NPC:欢迎", "再见");
            game.Pick("连接对话");
            game.Pick("单行连接模式（逐行连接）");
            game.Pick("欢迎（NPC回复）");
            game.Pick("你好（玩家对话）");
            game.Pick("再见（玩家对话）");
            // 空选被拒，已连接的两句都留着，不再列出
            string output = game.Type("");
            Assert.Contains("必须选择至少一个下一句或终止方式！", output);
            Assert.DoesNotContain("（玩家对话）", output);
            game.Type("cancel");
            Assert.Contains("选择连接方式。当前有 2 条未连接对话行。", game.Pick("连接对话"));

            game.Pick("重置所有连接");
            Assert.Contains("选择连接方式。当前有 3 条未连接对话行。", game.Pick("连接对话"));
        }

        [Fact]
        public void LinkChoicesLeaveOutTheLineItselfLinesAlreadyLinkedAndLinesOfTheSameSide()
        {
            using var game = NewConversation("你好", "NPC:欢迎", "NPC:滚开", "再见");
            game.Pick("连接对话");
            game.Pick("全局连接模式（一次性连接所有对话）");
            game.Pick("欢迎（NPC回复）");

            var titles = ((TaleWorlds.Core.MultiSelectionInquiryData)InformationManager.ActiveInquiry).InquiryElements.Select(e => e.Title);
            // 接下来连接“再见”：只列 NPC 回复，已被连接的“欢迎”不在其中
            Assert.Equal(new[] { "滚开（NPC回复）", "结束对话（英雄离开）", "结束对话（返回主对话）", "结束对话（关闭窗口）", "完成全局连接" }, titles);
        }

        [Fact]
        public void EditingALineChangesItsTextConditionsConsequencesAndLink()
        {
            using var game = NewConversation("你好", "NPC:欢迎");
            game.Pick("编辑对话");
            game.Pick("你好（玩家对话）");
            Assert.Contains("== 输入：编辑玩家对话内容 ==", game.Pick("编辑对话内容")); game.Type("您好");
            game.Pick("编辑条件"); Assert.Contains("== 选择：编辑选项 ==", game.Type("cancel"));
            game.Pick("编辑条件"); game.Pick("是否为白天"); game.Pick("白天"); game.Pick("完成设置");
            game.Pick("编辑后果"); game.Pick("自定义消息"); game.Type("谢谢"); game.Pick("完成设置");
            game.Pick("完成编辑");
            game.Pick("编辑对话");
            game.Pick("欢迎（NPC回复）");
            Assert.Contains("== 输入：编辑NPC回复内容 ==", game.Pick("编辑对话内容")); game.Type("欢迎光临");
            game.Pick("编辑连接"); game.Pick("结束对话（关闭窗口）"); game.Type("cancel");
            game.Pick("编辑对话");
            game.Pick("您好（玩家对话）");
            game.Pick("编辑连接"); game.Pick("结束对话（关闭窗口）");
            Save(game);

            string xml = File.ReadAllText(Directory.GetFiles(game.Dialogues).Single());
            Assert.Contains("<Text>您好</Text>", xml);
            Assert.Contains("<Text>欢迎光临</Text>", xml);
            Assert.Contains("endType=\"close_window\"", xml);
            Assert.Equal(new[] { "IsDayTime=true", "None=" }, game.Saved("Condition"));
            Assert.Equal(new[] { "None=", "CustomMessage=谢谢", "None=" }, game.Saved("Consequence"));
        }

        [Fact]
        public void ChangingTheTypeClearsEndTypesThatNoLongerFit()
        {
            using var game = NewConversation("你好");
            LinkAllToEnd(game);
            game.Pick("更改对话类型");
            string output = game.Pick("俘虏对话");

            Assert.Contains("对话类型已更改为：prisoner，起始点设为：defeated_lord_answer", output);
            Assert.Contains("部分对话的结束方式已重置，请通过“连接对话”重新设置！", output);
            Assert.Contains("玩家对话行", Save(game));
            Assert.False(Directory.Exists(game.Dialogues) && Directory.GetFiles(game.Dialogues).Any());

            LinkAllToEnd(game, "结束对话（回到俘虏界面）");
            Save(game);
            string xml = File.ReadAllText(Directory.GetFiles(game.Dialogues).Single());
            Assert.Contains("type=\"prisoner\" inputToken=\"defeated_lord_answer\"", xml);
        }

        [Fact]
        public void SavingRefusesAnEmptyNameAndUnlinkedLines()
        {
            using var game = NewConversation("你好");
            Assert.Contains("对话名称不能为空！", Save(game, " "));
            Assert.Contains("缺少下一句或终止方式", Save(game));
            Assert.False(Directory.Exists(game.Dialogues) && Directory.GetFiles(game.Dialogues).Any());
        }

        [Theory]
        [InlineData("P|你好||None|close_window,", "两者同时存在")]
        [InlineData("P|你好||None|npc_a,npc_b", "连接了多个下一句")]
        public void SavingRefusesLinesWithBothLinkAndEndTypeOrTwoLinksFromAPlayerLine(string badLine, string message)
        {
            using var game = new GameSession();
            game.WriteConversation("conv_bad", "normal", badLine.Replace("close_window,", "npc_a"), "N|npc_a||None|close_window", "N|npc_b||None|close_window");
            if (badLine.Contains("close_window,"))
                File.WriteAllText(Path.Combine(game.Dialogues, "conv_bad.xml"),
                    File.ReadAllText(Path.Combine(game.Dialogues, "conv_bad.xml")).Replace("<PlayerSays id=\"你好\"", "<PlayerSays id=\"你好\" endType=\"close_window\""));
            game.Pick("打开对话编辑器");
            game.Pick("编辑已有对话");
            game.Pick("conv_bad");

            Assert.Contains(message, Save(game));
        }

        [Fact]
        public void EditingASavedConversationLoadsItIntoTheCreationMenu()
        {
            using var game = NewConversation("你好");
            LinkAllToEnd(game);
            Save(game, "旧名");
            game.Pick("返回");
            game.Pick("编辑已有对话");
            string output = game.Pick("旧名");

            Assert.Contains("已加载对话：旧名", output);
            Assert.Equal("conversation_creation_menu", Campaign.Current.CurrentMenu.StringId);
            Assert.Contains("（当前：旧名）", game.Pick("保存对话"));
            game.Type("新名");
            Assert.Contains("name=\"新名\"", File.ReadAllText(Directory.GetFiles(game.Dialogues).Single()));
        }

        [Fact]
        public void DeletingRemovesSeveralSavedConversationsAtOnce()
        {
            using var game = new GameSession();
            game.WriteConversation("conv_a", "normal", "P|甲||None|close_window");
            game.WriteConversation("conv_b", "normal", "P|乙||None|close_window");
            game.WriteConversation("conv_c", "normal", "P|丙||None|close_window");
            game.Pick("打开对话编辑器");
            game.Pick("删除对话");
            string output = game.Pick("conv_a", "conv_c");

            Assert.Contains("对话 conv_a 已成功删除！", output);
            Assert.Equal(new[] { "conv_b.xml" }, Directory.GetFiles(game.Dialogues).Select(Path.GetFileName));
        }

        [Fact]
        public void ExportingWritesAModOfItsOwnAndRefusesAnEmptyNameOrAModItDidNotMake()
        {
            using var game = new GameSession();
            game.WriteConversation("conv_a", "normal", "P|甲||None|close_window");
            game.Pick("打开对话编辑器");
            game.Pick("导出为 Mod");
            Assert.Contains("Mod 名称不能为空！", game.Type(""));
            game.Pick("导出为 Mod");
            game.Type("MyDialogueMod");

            string mod = Path.Combine(game.Folder, "Modules", "MyDialogueMod");
            Assert.Contains($"模组已成功导出至 {mod}。请在游戏中启用 MyDialogueMod。", game.Messages);
            Assert.True(File.Exists(Path.Combine(mod, "bin", "Win64_Shipping_Client", "DialogueEditor.dll")));
            Assert.True(File.Exists(Path.Combine(mod, "Dialogues", "conv_a.xml")));
            Assert.Contains("<Id value=\"MyDialogueMod\" />", File.ReadAllText(Path.Combine(mod, "SubModule.xml")));

            // 再次导出覆盖自己导出的模组；与编辑器自身同名则拒绝，编辑器不被删除
            game.Pick("导出为 Mod");
            Assert.Contains("模组已成功导出", game.Type("MyDialogueMod"));
            game.Pick("导出为 Mod");
            Assert.Contains("[红] 文件操作失败：已有同名模组 DialogueEditor，它不是由对话编辑器导出的，不会被覆盖。", game.Type("DialogueEditor"));
            Assert.True(File.Exists(Path.Combine(game.Dialogues, "conv_a.xml")));
            Assert.True(File.Exists(Path.Combine(game.Folder, "Modules", "DialogueEditor", "bin", "Win64_Shipping_Client", "DialogueEditor.dll")));
        }
    }
}
