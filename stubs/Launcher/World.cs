// 骑马与砍杀2：霸主（Mount & Blade II: Bannerlord）游戏程序的替身：启动器的小型战役世界。
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace Launcher
{
    public static class World
    {
        public static void Build(Campaign campaign, MBObjectManager objects)
        {
            // 1084 年第 31 天（夏季）上午 10 时
            campaign.Hours = (1084 * CampaignTime.DaysInYear + 30) * 24 + 10;

            string[,] skills =
            {
                { "OneHanded", "单手武器" }, { "TwoHanded", "双手武器" }, { "Polearm", "长柄武器" }, { "Bow", "弓箭" }, { "Crossbow", "弩" },
                { "Throwing", "投掷" }, { "Riding", "骑术" }, { "Athletics", "跑动" }, { "Crafting", "锻造" }, { "Scouting", "侦察" },
                { "Tactics", "战术" }, { "Roguery", "流氓习气" }, { "Charm", "魅力" }, { "Leadership", "领袖" }, { "Trade", "贸易" },
                { "Steward", "管理" }, { "Medicine", "医疗" }, { "Engineering", "工程" }
            };
            for (int i = 0; i < skills.GetLength(0); i++)
                objects.Register(new SkillObject { StringId = skills[i, 0], Name = new TextObject(skills[i, 1]) });
            foreach (var (id, name) in new[] { ("Valor", "勇气"), ("Mercy", "仁慈"), ("Honor", "荣誉"), ("Generosity", "慷慨"), ("Calculating", "精于算计") })
                objects.Register(new TraitObject { StringId = id, Name = new TextObject(name) });
            foreach (var (id, name) in new[] { ("OneHandedWrappedHandles", "缠绕握柄"), ("LeadershipCombatTips", "战斗技巧"), ("TradeAppraiser", "鉴定师") })
                objects.Register(new PerkObject { StringId = id, Name = new TextObject(name) });

            foreach (var (id, name, type, value) in new[]
            {
                ("empire_sword", "帝国长剑", ItemObject.ItemTypeEnum.OneHandedWeapon, 500), ("battle_axe", "双手战斧", ItemObject.ItemTypeEnum.TwoHandedWeapon, 1200),
                ("spear", "长矛", ItemObject.ItemTypeEnum.Polearm, 300), ("hunting_bow", "猎弓", ItemObject.ItemTypeEnum.Bow, 400),
                ("crossbow", "轻弩", ItemObject.ItemTypeEnum.Crossbow, 900), ("javelin", "标枪", ItemObject.ItemTypeEnum.Thrown, 150),
                ("round_shield", "圆盾", ItemObject.ItemTypeEnum.Shield, 200), ("helmet", "铁盔", ItemObject.ItemTypeEnum.HeadArmor, 800),
                ("mail_armor", "锁子甲", ItemObject.ItemTypeEnum.BodyArmor, 6000), ("boots", "皮靴", ItemObject.ItemTypeEnum.LegArmor, 250),
                ("gloves", "手套", ItemObject.ItemTypeEnum.HandArmor, 120), ("cape", "斗篷", ItemObject.ItemTypeEnum.Cape, 300),
                ("war_horse", "战马", ItemObject.ItemTypeEnum.Horse, 8000), ("saddle", "马鞍", ItemObject.ItemTypeEnum.HorseHarness, 1500),
                ("grain", "谷物", ItemObject.ItemTypeEnum.Goods, 10)
            })
                objects.Register(new ItemObject { StringId = id, Name = new TextObject(name), Type = type, Value = value });

            var empireCulture = objects.Register(new CultureObject { StringId = "empire", Name = new TextObject("帝国") });
            var sturgiaCulture = objects.Register(new CultureObject { StringId = "sturgia", Name = new TextObject("斯特吉亚") });
            foreach (var (id, name, culture, level) in new[]
            {
                ("empire_recruit", "帝国新兵", empireCulture, 6), ("empire_infantry", "帝国步兵", empireCulture, 11), ("empire_legionary", "帝国军团兵", empireCulture, 26),
                ("sturgian_recruit", "斯特吉亚新兵", sturgiaCulture, 6), ("sturgian_warrior", "斯特吉亚战士", sturgiaCulture, 16)
            })
                objects.Register(new CharacterObject { StringId = id, Name = new TextObject(name), Culture = culture, Level = level, IsSoldier = true });

            var empire = objects.Register(new Kingdom { StringId = "empire", Name = new TextObject("北方帝国") });
            var sturgia = objects.Register(new Kingdom { StringId = "sturgia", Name = new TextObject("斯特吉亚") });
            var playerClan = Clan("player_clan", "玩家家族", null, 2, 150);
            var lucons = Clan("clan_lucon", "卢孔家族", empire, 5, 2500);
            var soras = Clan("clan_sora", "索拉家族", empire, 3, 900);
            var raganvads = Clan("clan_raganvad", "拉甘瓦德家族", sturgia, 6, 3000);
            var mercenaries = Clan("clan_mercenaries", "灰狼佣兵团", null, 2, 400);
            mercenaries.IsMinorFaction = true;
            empire.RulingClan = lucons;
            sturgia.RulingClan = raganvads;
            campaign.DeclareWar(sturgia, playerClan);

            var town = Settlement("town_empire", "泰瑞城", lucons, 12, 10);
            town.IsTown = true;
            Settlement("castle_empire", "西沃城堡", soras, 20, 5).IsCastle = true;
            Settlement("village_empire", "麦田村", lucons, 15, 14).IsVillage = true;
            Settlement("town_sturgia", "巴尔加城", raganvads, 60, 40).IsTown = true;

            var player = Hero("main_hero", "旅人", false, 28, playerClan, Occupation.Lord, 5000);
            campaign.MainHero = player;
            playerClan.SetLeader(player);
            player.CurrentSettlement = town;
            player.SetSkillValue(DefaultSkills.OneHanded, 80);
            player.SetSkillValue(DefaultSkills.Charm, 40);
            player.SetTraitLevel(Trait("Honor"), 1);
            var mother = Hero("hero_mother", "阿琳", true, 52, playerClan, Occupation.Lord, 200);
            player.Mother = mother;
            mother.Children.Add(player);
            var companion = Hero("companion_brina", "布丽娜", true, 27, playerClan, Occupation.Wanderer, 100);
            companion.CompanionOf = playerClan;

            var lucon = Hero("lord_lucon", "卢孔", false, 62, lucons, Occupation.Lord, 20000);
            lucons.SetLeader(lucon);
            var ira = Hero("lady_ira", "艾拉", true, 55, lucons, Occupation.Lord, 3000);
            MarriageAction.Apply(lucon, ira);
            ira.GovernorOf = town;
            var marcus = Hero("lord_marcus", "马库斯", false, 24, lucons, Occupation.Lord, 1500);
            marcus.HitPoints = 40;
            var eira = Hero("lady_eira", "埃拉", true, 9, lucons, Occupation.Lord, 0);
            foreach (var child in new[] { marcus, eira })
            {
                child.Father = lucon;
                child.Mother = ira;
                lucon.Children.Add(child);
                ira.Children.Add(child);
            }
            lucon.SetTraitLevel(Trait("Valor"), 2);
            lucon.SetTraitLevel(Trait("Honor"), 1);
            lucon.SetSkillValue(DefaultSkills.Leadership, 250);
            lucon.SetSkillValue(DefaultSkills.Tactics, 180);
            lucon.CurrentSettlement = town;

            var sora = Hero("lady_sora", "索拉", true, 28, soras, Occupation.Lord, 8000);
            soras.SetLeader(sora);
            sora.SetTraitLevel(Trait("Mercy"), 2);
            var raganvad = Hero("lord_raganvad", "拉甘瓦德", false, 45, raganvads, Occupation.Lord, 12000);
            raganvads.SetLeader(raganvad);
            var svana = Hero("lady_svana", "斯瓦娜", true, 40, raganvads, Occupation.Lord, 500);
            MarriageAction.Apply(raganvad, svana);
            svana.IsPregnant = true;
            var olek = Hero("lord_olek", "奥列克", false, 33, raganvads, Occupation.Lord, 700);
            Hero("lord_yaroslav", "雅罗斯拉夫", false, 70, raganvads, Occupation.Lord, 0).IsAlive = false;
            var captain = Hero("merc_captain", "灰狼", false, 38, mercenaries, Occupation.Lord, 2500);
            mercenaries.SetLeader(captain);
            Hero("wanderer_bard", "吟游诗人", true, 26, null, Occupation.Wanderer, 300).CurrentSettlement = town;
            Hero("merchant_tarvos", "塔沃斯", false, 50, null, Occupation.Merchant, 9000).CurrentSettlement = town;
            Hero("artisan_mira", "米拉", true, 35, null, Occupation.Artisan, 1200).CurrentSettlement = town;

            campaign.SetRelation(player, lucon, 10);
            campaign.SetRelation(player, sora, 30);
            campaign.SetRelation(player, raganvad, -60);
            campaign.SetRelation(player, olek, -25);

            var mainParty = Party("main_party", player, 10, 10, ("empire_recruit", 20), ("sturgian_warrior", 10));
            mainParty.AddElementToMemberRoster(companion.CharacterObject, 1);
            foreach (var (id, count) in new[] { ("empire_sword", 2), ("hunting_bow", 1), ("mail_armor", 1), ("war_horse", 1), ("grain", 10) })
                mainParty.ItemRoster.AddToCounts(objects.GetObject<ItemObject>(id), count);
            var luconParty = Party("party_lucon", lucon, 12, 11, ("empire_legionary", 30), ("empire_infantry", 50));
            luconParty.Morale = 70;
            luconParty.ItemRoster.AddToCounts(objects.GetObject<ItemObject>("battle_axe"), 1);
            luconParty.ItemRoster.AddToCounts(objects.GetObject<ItemObject>("grain"), 20);
            var soraParty = Party("party_sora", sora, 30, 30, ("empire_recruit", 20));
            soraParty.Morale = 40;
            soraParty.IsVisible = false;
            Party("party_raganvad", raganvad, 58, 40, ("sturgian_warrior", 60), ("sturgian_recruit", 40)).MapEvent = new MapEvent();
            olek.IsPrisoner = true;
            olek.PartyBelongedToAsPrisoner = mainParty.Party;

            Clan Clan(string id, string name, Kingdom kingdom, int tier, float renown) =>
                objects.Register(new Clan { StringId = id, Name = new TextObject(name), Kingdom = kingdom, Tier = tier, Renown = renown, Influence = 10 * tier });

            Settlement Settlement(string id, string name, Clan owner, float x, float y) =>
                objects.Register(new Settlement { StringId = id, Name = new TextObject(name), OwnerClan = owner, GatePosition = new Vec2(x, y) });

            Hero Hero(string id, string name, bool isFemale, float age, Clan clan, Occupation occupation, int gold) =>
                objects.Register(new Hero(id, new TextObject(name)) { IsFemale = isFemale, Age = age, Clan = clan, Occupation = occupation, Gold = gold });

            TraitObject Trait(string id) => objects.GetObject<TraitObject>(id);

            MobileParty Party(string id, Hero leader, float x, float y, params (string troop, int count)[] troops)
            {
                var party = objects.Register(new MobileParty(id) { LeaderHero = leader, Position2D = new Vec2(x, y) });
                party.AddElementToMemberRoster(leader.CharacterObject, 1);
                foreach (var (troop, count) in troops) party.AddElementToMemberRoster(objects.GetObject<CharacterObject>(troop), count);
                return party;
            }
        }
    }
}
