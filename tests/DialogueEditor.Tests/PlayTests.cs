/*
 * Plays conversations end to end through GameSession. Each test builds a conversation with the
 * editor menus or writes its XML directly, then restarts the game so the conversation is loaded,
 * talks to a hero, and reads the numbered choices from the output. Offered reduces an output chunk
 * to the choices on its last screen. The assertions check which lines are offered, what NPCs
 * reply, and how consequences change heroes, parties, clans and settlements. Other tests cover
 * invalid consequence values, a standalone exported mod, and a condition type registered through
 * reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using Xunit;

namespace DialogueEditor.Tests
{
    // 已保存的对话在战役中注册并播放：标记、条件、后果、导出的 mod
    public class PlayTests
    {
        // 输出最后一屏中编号列出的选项；最后一屏是菜单（对话已结束）则为空
        private static string[] Offered(string output)
        {
            var lines = output.Split('\n');
            // Screens begin with lines starting "==", and the last such header marks the current
            // screen. If there is no header, screen is -1 and Skip(0) scans the whole output.
            int screen = Array.FindLastIndex(lines, l => l.StartsWith("=="));
            // A menu header as the last screen means the conversation has ended, so no choices are
            // returned.
            if (screen >= 0 && lines[screen].StartsWith("== 菜单")) return Array.Empty<string>();
            // Only lines of the form two spaces, a number, a dot and a space count as choices. For
            // example, "  2. x" yields "x".
            return lines.Skip(screen + 1).Select(l => Regex.Match(l, @"^  \d+\. (.*)$")).Where(m => m.Success).Select(m => m.Groups[1].Value).ToArray();
        }

        [Fact]
        public void AConversationMadeInTheEditorPlaysPlayerThenNpcThenPlayerLineUntilItsEndType()
        {
            using var game = new GameSession();
            // These picks open the editor, add a player line, an NPC reply and a second player
            // line, link them in global mode with an ending, and save the conversation under a
            // name.
            game.Pick("打开对话编辑器");
            game.Pick("创建新对话");
            game.Pick("添加玩家对话"); game.Type("你好，领主。");
            game.Pick("添加NPC回复"); game.Type("欢迎，旅人。");
            game.Pick("添加玩家对话"); game.Type("告辞。");
            game.Pick("连接对话");
            game.Pick("全局连接模式（一次性连接所有对话）");
            game.Pick("欢迎，旅人。（NPC回复）");
            game.Pick("结束对话（英雄离开）");
            game.Pick("告辞。（玩家对话）");
            game.Pick("保存对话"); game.Type("问候");
            // Restarting is what lets the newly saved conversation be played.
            game.Start();

            Assert.Equal(new[] { "你好，领主。" }, Offered(game.Type("talk lord_lucon")));
            string output = game.Type("1");
            Assert.Contains("卢孔：欢迎，旅人。", output);
            Assert.Equal(new[] { "告辞。" }, Offered(output));
            // The text before the first menu screen must end with the end-of-conversation marker,
            // which shows that the closing line ended the talk before the game returned to a menu.
            Assert.EndsWith("== 对话结束 ==", game.Type("1").Split("\n== 菜单")[0].TrimEnd());
            Assert.False(game.Launcher.InConversation);
        }

        [Fact]
        public void AnNpcReplyEndingInMainOptionsReturnsToThePlayerLines()
        {
            using var game = new GameSession();
            // The NPC reply ends at hero_main_options, so choosing the player line should offer
            // the player lines again while the conversation stays open.
            game.WriteConversation("conv_a", "normal", "P|你好||None|npc_a", "N|npc_a||None|hero_main_options");
            game.Start();
            game.Type("talk lord_lucon");

            Assert.Equal(new[] { "你好" }, Offered(game.Type("1")));
            Assert.True(game.Launcher.InConversation);
        }

        [Fact]
        public void APlayerLineAfterTwoNpcRepliesFollowsEachOfThem()
        {
            using var game = new GameSession();
            // Two player lines lead to different NPC replies, and both replies point at the same
            // closing player line. Choosing option 2 checks that the second branch reaches it too.
            game.WriteConversation("conv_b", "normal", "P|问路||None|npc_a", "P|问价||None|npc_b",
                "N|npc_a||None|谢谢", "N|npc_b||None|谢谢", "P|谢谢||None|close_window");
            game.Start();
            game.Type("talk lord_lucon");

            Assert.Equal(new[] { "谢谢" }, Offered(game.Type("2")));
        }

        [Fact]
        public void APrisonerConversationPlaysOnlyAtTheDefeatedLordToken()
        {
            using var game = new GameSession();
            // Prisoner conversations use the defeated_lord_answer token. A plain talk offers
            // nothing, talking at that token offers the line, and the NPC reply that ends at the
            // token offers it again.
            game.WriteConversation("conv_p", "prisoner", "P|投降吧||None|npc_p", "N|npc_p||None|defeated_lord_answer");
            game.Start();

            Assert.Empty(Offered(game.Type("talk lord_olek")));
            Assert.Equal(new[] { "投降吧" }, Offered(game.Type("talk lord_olek defeated_lord_answer")));
            Assert.Equal(new[] { "投降吧" }, Offered(game.Type("1")));
        }

        [Theory]
        [InlineData("lady_ira", "HeroId=lady_ira;Gender=Female;MinAge=55;MaxAge=55;IsAlive=true;IsMarried=true;HasChildren=true;IsGovernor=true;IsNoble=true",
            "HeroId=lord_lucon;Gender=Male;MinAge=56;MaxAge=54;IsMarried=false;HasChildren=false;IsPregnant=true;IsGovernor=false;IsWanderer=true")]
        [InlineData("lady_svana", "IsPregnant=true;MinGold=500", "IsPregnant=false;MinGold=501")]
        [InlineData("lady_sora", "MinRelation=30;MaxRelation=30;IsFriend=true;IsEnemy=false;IsRival=false;IsSpouse=false;IsOnMap=false",
            "MinRelation=31;MaxRelation=29;IsFriend=false;IsEnemy=true;IsSpouse=true;IsOnMap=true")]
        [InlineData("lord_raganvad", "IsEnemy=true;IsRival=true;InBattle=true;IsPartyLeader=true", "IsFriend=true;InBattle=false;IsPartyLeader=false")]
        [InlineData("hero_mother", "IsParent=true;IsChild=false", "IsParent=false;IsChild=true")]
        [InlineData("merchant_tarvos", "IsMerchant=true;IsArtisan=false;IsInSettlement=Town", "IsMerchant=false;IsArtisan=true;IsInSettlement=Castle")]
        [InlineData("lord_olek", "IsPrisoner=true;IsCaptured=true", "IsPrisoner=false;IsCaptured=false")]
        [InlineData("lord_marcus", "IsWounded=true;IsPartyLeader=false", "IsWounded=false;PartySize=1")]
        [InlineData("companion_brina", "IsCompanion=true;IsWanderer=true", "IsCompanion=false;IsWanderer=false")]
        [InlineData("lord_lucon", "TraitLevel=Valor:2;SkillLevel=Leadership:250;PlayerTraitLevel=Honor:1;PlayerSkillLevel=OneHanded:80",
            "TraitLevel=Valor:3;SkillLevel=Leadership:251;PlayerTraitLevel=Mercy:1;PlayerSkillLevel=Charm:41;TraitLevel=Valor")]
        [InlineData("lord_lucon", "MinGold=20000;HasItemType=TwoHandedWeapon;HasWeaponType=TwoHandedWeapon;HasSpecificItem=battle_axe;HasItemWorthMoreThan=7999",
            "MinGold=20001;HasItemType=Bow;HasWeaponType=Bow;HasSpecificItem=war_horse;HasItemWorthMoreThan=8000")]
        [InlineData("lord_lucon", "FactionMember=empire;FactionMember=clan_lucon;IsInKingdom=empire;DistanceFromSettlement=town_empire:1;IsOnMap=true;IsInParty=party_lucon;PartySize=81;PartyMorale=70",
            "FactionMember=sturgia;IsInKingdom=clan_lucon;DistanceFromSettlement=town_sturgia:10;IsInParty=party_sora;PartySize=82;PartyMorale=71")]
        [InlineData("lord_lucon", "IsDayTime=true;Season=Summer;GameYear=1084;DayOfYear=31", "IsDayTime=false;Season=Winter;GameYear=1085;DayOfYear=32")]
        [InlineData("lord_lucon", "ClanTier=2;PlayerGold=5000;Renown=150;PlayerIsMarried=false;PlayerHasChildren=false;PlayerIsInFaction=player_clan;PlayerPartySize=32;PlayerInBattle=false",
            "ClanTier=3;PlayerGold=5001;Renown=151;PlayerIsMarried=true;PlayerHasChildren=true;PlayerIsInFaction=empire;PlayerPartySize=33;PlayerInBattle=true")]
        [InlineData("lord_lucon", "SettlementCaptured=town_sturgia;LordDead=lord_yaroslav;FactionLeaderDead=lord_yaroslav;PlayerHasTroop=empire_recruit:20;None",
            "SettlementCaptured=town_empire;LordDead=lord_lucon;PlayerCapturedSettlement=town_empire;PlayerHasTroop=empire_recruit:21;NoSuchCondition=1")]
        public void ConditionsShowALineWhenTheyHoldAndHideItWhenTheyDoNot(string heroId, string holds, string fails)
        {
            using var game = new GameSession();
            // Each condition becomes its own player line whose text is the condition itself. That
            // makes Offered return exactly the conditions that hold, in the order they were
            // written. For example, lady_svana has 500 gold, so MinGold=500 shows and MinGold=501
            // is hidden. The fails lists also include an unknown type and a trait with no level,
            // and both must hide their lines.
            var conditions = holds.Split(';').Concat(fails.Split(';')).ToArray();
            game.WriteConversation("conv_conditions", "normal", conditions.Select(c => $"P|{c}|{c}|None|close_window").ToArray());
            game.Start();

            Assert.Equal(holds.Split(';'), Offered(game.Type($"talk {heroId}")));
        }

        [Fact]
        public void ConsequencesChangeThePlayerAndTheHeroSpokenTo()
        {
            using var game = new GameSession();
            // All consequences run on the single player line chosen in the talk below.
            game.WriteConversation("conv_c", "normal", "P|成交||ChangeRelation=15;GiveGold=100;DemandGold=200;AddItem=spear;CustomMessage=一言为定;" +
                "AddSkillExperience=Charm:500;TeleportPlayer=town_sturgia;Marry;AddAttributePoint=2;AddFocusPoint=3;ChangeClanRenown=50;" +
                "AddTroopToParty=empire_infantry:5;RemoveTroopFromParty=empire_recruit:5;UnlockPerk=TradeAppraiser|close_window");
            game.Start();
            game.Type("talk lady_sora", "1");

            Hero player = GameSession.Hero("main_hero"), sora = GameSession.Hero("lady_sora");
            var party = player.PartyBelongedTo;
            // Sora's relation starts at 30 (MinRelation=30 holds for her in the conditions test),
            // so adding 15 gives 45.
            Assert.Equal(45, player.GetRelation(sora));
            // The player starts with 5000 and Sora with 8000. Giving 100 and demanding 200 leaves
            // the player 5000 - 100 + 200 = 5100 and Sora 8000 + 100 - 200 = 7900.
            Assert.Equal((5100, 7900), (player.Gold, sora.Gold));
            Assert.Equal(1, party.ItemRoster.Single(i => i.EquipmentElement.Item.StringId == "spear").Amount);
            Assert.Contains("一言为定", game.Messages);
            string shown = game.Type("hero main_hero");
            Assert.Contains("魅力 40（经验 500）", shown);
            Assert.Equal(Settlement.Find("town_sturgia").GatePosition, party.Position2D);
            Assert.Equal((sora, player), (player.Spouse, sora.Spouse));
            Assert.Equal((2, 3), (player.HeroDeveloper.UnspentAttributePoints, player.HeroDeveloper.UnspentFocusPoints));
            // The clan's renown starts at 150, and ChangeClanRenown=50 brings it to 200.
            Assert.Equal((200f, 20f), (player.Clan.Renown, player.Clan.Influence));
            // The player has 20 empire recruits (PlayerHasTroop=empire_recruit:20 holds), so
            // removing 5 leaves 15, while 5 infantry are added.
            Assert.Equal((5, 15), (party.MemberRoster.GetTroopCount(Troop("empire_infantry")), party.MemberRoster.GetTroopCount(Troop("empire_recruit"))));
            // The unlocked perk's name appears in the player's hero listing.
            Assert.Contains("鉴定师", shown);
        }

        [Fact]
        public void ConsequencesChangeTheWorldsLordsClansAndSettlements()
        {
            using var game = new GameSession();
            game.WriteConversation("conv_w", "normal", "P|天下大乱||ChangeSettlementOwner=castle_empire:player_clan;TransferSettlementsBulk=Village:clan_mercenaries;" +
                "KillLord=lord_marcus;KillFactionLord=sturgia;MakeLordLeader=lady_ira;MakeLordNoble=empire:sturgia;JoinPlayerClan=lady_sora;JoinPlayerClan=wanderer_bard|close_window");
            game.Start();
            // 吟游诗人是卢孔部队的成员而非领袖：加入玩家家族时只有他离开，部队留下
            var luconParty = GameSession.Hero("lord_lucon").PartyBelongedTo;
            // The bard is added as a member of Lucon's party, so JoinPlayerClan must move him out
            // alone rather than take the party.
            luconParty.AddElementToMemberRoster(GameSession.Hero("wanderer_bard").CharacterObject, 1);
            game.Type("talk lord_lucon", "1");

            Assert.Contains("西沃城堡（castle_empire）：所有者 玩家家族", game.Type("settlement castle_empire"));
            Assert.Equal("clan_mercenaries", Settlement.Find("village_empire").OwnerClan.StringId);
            Assert.False(GameSession.Hero("lord_marcus").IsAlive);
            // These three heroes must all be dead after KillFactionLord=sturgia has run.
            Assert.All(new[] { "lord_raganvad", "lady_svana", "lord_olek" }, id => Assert.False(GameSession.Hero(id).IsAlive));
            Assert.Contains("卢孔家族（clan_lucon）：领袖 艾拉，王国 斯特吉亚", game.Type("clan clan_lucon"));
            var sora = GameSession.Hero("lady_sora");
            Assert.Equal((Clan.PlayerClan, GameSession.Hero("main_hero").PartyBelongedTo), (sora.Clan, sora.PartyBelongedTo));
            Assert.Equal(GameSession.Hero("main_hero").PartyBelongedTo, GameSession.Hero("wanderer_bard").PartyBelongedTo);
            // Lucon keeps his party, and the bard no longer counts in its member roster.
            Assert.Equal((luconParty, 0), (GameSession.Hero("lord_lucon").PartyBelongedTo, luconParty.MemberRoster.GetTroopCount(GameSession.Hero("wanderer_bard").CharacterObject)));
        }

        [Fact]
        public void GiveValuableItemAsksWhichItemAndHandsItToTheHerosParty()
        {
            using var game = new GameSession();
            game.WriteConversation("conv_g", "normal", "P|送你一件礼物||GiveValuableItem=5000|close_window");
            game.Start();
            game.Type("talk lord_lucon");

            // Only the player's items worth more than the given 5000 are offered, each with its
            // price.
            Assert.Equal(new[] { "锁子甲 (6000 第纳尔)", "战马 (8000 第纳尔)" }, Offered(game.Type("1")));
            game.Pick("战马 (8000 第纳尔)");
            // The chosen horse leaves the player's party and ends up in Lucon's party item roster.
            Assert.DoesNotContain("战马", game.Type("party"));
            Assert.Contains(Game.Current.ObjectManager.GetObject<ItemObject>("war_horse"),
                GameSession.Hero("lord_lucon").PartyBelongedTo.ItemRoster.Select(i => i.EquipmentElement.Item));
            Assert.False(game.Launcher.InConversation);

            // 没有部队的英雄收不下物品，物品留在玩家背包
            game.Type("talk merchant_tarvos", "1");
            // Giving an item to a hero without a party shows a message, and the item stays with
            // the player.
            Assert.Contains("塔沃斯 没有可以收下物品的部队！", game.Pick("锁子甲 (6000 第纳尔)"));
            Assert.Contains("锁子甲", game.Type("party"));
        }

        [Fact]
        public void InvalidConsequenceValuesGiveTheirMessageAndHaveNoEffect()
        {
            using var game = new GameSession();
            // Some bad values are reported while loading, so they appear in Start's output, and
            // the rest are reported only when the line is chosen.
            game.WriteConversation("conv_i", "normal", "P|无效||ChangeRelation=abc;GiveGold=0;AddTroopToParty=empire_recruit;NoSuchConsequence=1;" +
                "DemandGold=1000;TransferSettlementsBulk=Fortress:clan_mercenaries;KillLord=nobody|close_window");
            string start = game.Start();
            string talk = game.Type("talk lady_svana", "1");

            Assert.Contains("无效的好感度值：abc", start);
            Assert.Contains("无效的金币数量：0", start);
            Assert.Contains("无效的部队格式：empire_recruit", start);
            Assert.Contains("未知的后果类型：NoSuchConsequence", start);
            Assert.Contains("斯瓦娜 没有足够的金币！", talk);
            Assert.Contains("无效的定居点类型！可用值: All, Town, Castle, Village", talk);
            Assert.Contains("无效的领主！", talk);
            Hero player = GameSession.Hero("main_hero"), svana = GameSession.Hero("lady_svana");
            // Nothing changed. DemandGold=1000 fails because Svana has only 500, and the invalid
            // relation and gold values were never applied.
            Assert.Equal((5000, 500, 0), (player.Gold, svana.Gold, player.GetRelation(svana)));
        }

        [Fact]
        public void AnExportedModStartsOnItsOwnWithoutEditorAndPlaysItsConversations()
        {
            using var game = new GameSession();
            game.WriteConversation("conv_a", "normal", "P|来自导出的问候||None|close_window");
            game.Pick("打开对话编辑器");
            game.Pick("导出为 Mod");
            game.Type("MyDialogueMod");
            // Deleting the editor's own conversations means any line offered later must come from
            // the exported mod.
            Directory.Delete(game.Dialogues, true);

            string start = game.Start("MyDialogueMod");
            Assert.DoesNotContain("对话编辑器已加载", start);
            Assert.DoesNotContain("注册玩家对话", start);
            // The exported mod adds no menu options, unlike the editor.
            Assert.Empty(Campaign.Current.CurrentMenu.Options);
            Assert.Equal(new[] { "来自导出的问候" }, Offered(game.Type("talk lord_lucon")));
        }

        [Fact]
        public void AConditionTypeRegisteredByACallerDecidesItsLines()
        {
            using var game = new GameSession();
            game.WriteConversation("conv_r", "normal", "P|陛下|IsKingdomLeader=true|None|close_window");
            game.Start();
            // An unknown condition type hides the line until that type is registered.
            Assert.Empty(Offered(game.Type("talk lord_lucon")));

            // The condition holds when the result of "hero leads its clan's kingdom" equals the
            // parsed value, so "true" shows the line only for kingdom leaders.
            Func<Hero, string, bool> isKingdomLeader = (hero, value) => (hero.Clan?.Kingdom?.Leader == hero) == bool.Parse(value);
            // RegisterCondition is reached through reflection on the loaded module assembly and
            // invoked as a static method with a null target.
            game.Launcher.ModuleAssembly.GetType("DialogueEditor.Conditions.DialogueCondition")
                .GetMethod("RegisterCondition").Invoke(null, new object[] { "IsKingdomLeader", isKingdomLeader });

            Assert.Equal(new[] { "陛下" }, Offered(game.Type("talk lord_lucon")));
            Assert.Empty(Offered(game.Type("talk lord_marcus")));
        }

        private static CharacterObject Troop(string id) => Game.Current.ObjectManager.GetObject<CharacterObject>(id);
    }
}
