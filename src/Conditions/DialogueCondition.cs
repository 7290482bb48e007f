/*
 * Decides whether a single dialogue condition holds for a given hero, as read from XML as a type
 * name plus a string value. IsSatisfied uses the type name to look up a checker in one static map
 * shared by every instance, and passes it the hero and the raw value string. Each checker parses
 * the value itself, as a bool, an integer, a float, an id, or an "id:number" pair, and tests the
 * hero, the player's hero, the player's party or the campaign clock against it. A value that
 * cannot be parsed and a type with no registered checker both make the condition fail.
 * RegisterCondition adds checkers to the same map at runtime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;

namespace DialogueEditor.Conditions
{
    /// <summary>
    /// Serialized under the XML type name Condition, with Type and Value stored as the attributes
    /// type and value rather than as child elements.
    /// </summary>
    [XmlType("Condition")]
    public class DialogueCondition
    {
        // Dictionary to store the condition check functions
        private static readonly Dictionary<string, Func<Hero, string, bool>> ConditionFunctions = 
            new Dictionary<string, Func<Hero, string, bool>>
            {
                { "None", (hero, value) => true },
                { "HeroId", CheckHeroId },
                { "Gender", CheckGender },
                { "MinAge", CheckMinAge },
                { "MaxAge", CheckMaxAge },
                { "IsAlive", CheckIsAlive },
                { "IsMarried", CheckIsMarried },
                { "HasChildren", CheckHasChildren },
                { "IsPregnant", CheckIsPregnant },
                { "IsSpouse", CheckIsSpouse },
                { "IsChild", CheckIsChild },
                { "IsParent", CheckIsParent },
                { "MinGold", CheckMinGold },
                { "HasItemType", CheckHasItemType },
                { "HasWeaponType", CheckHasWeaponType },
                { "HasSpecificItem", CheckHasSpecificItem },
                { "HasItemWorthMoreThan", CheckHasItemWorthMoreThan },
                { "MinRelation", CheckMinRelation },
                { "MaxRelation", CheckMaxRelation },
                { "IsEnemy", CheckIsEnemy },
                { "IsFriend", CheckIsFriend },
                { "IsRival", CheckIsRival },
                { "TraitLevel", CheckTraitLevel },
                { "SkillLevel", CheckSkillLevel },
                { "IsNoble", CheckIsNoble },
                { "IsWanderer", CheckIsWanderer },
                { "IsCompanion", CheckIsCompanion },
                { "IsMerchant", CheckIsMerchant },
                { "IsArtisan", CheckIsArtisan },
                { "IsGovernor", CheckIsGovernor },
                { "IsPrisoner", CheckIsPrisoner },
                { "IsCaptured", CheckIsCaptured },
                { "IsPartyLeader", CheckIsPartyLeader },
                { "IsWounded", CheckIsWounded },
                { "FactionMember", CheckFactionMember },
                { "IsInKingdom", CheckIsInKingdom },
                { "IsInSettlement", CheckIsInSettlement },
                { "DistanceFromSettlement", CheckDistanceFromSettlement },
                { "IsOnMap", CheckIsOnMap },
                { "IsInParty", CheckIsInParty },
                { "PartySize", CheckPartySize },
                { "PartyMorale", CheckPartyMorale },
                { "InBattle", CheckInBattle },
                { "IsDayTime", CheckIsDayTime },
                { "Season", CheckSeason },
                { "GameYear", CheckGameYear },
                { "DayOfYear", CheckDayOfYear },
                { "ClanTier", CheckClanTier },
                { "PlayerGold", CheckPlayerGold },
                { "Renown", CheckRenown },
                { "PlayerIsMarried", CheckPlayerIsMarried },
                { "PlayerHasChildren", CheckPlayerHasChildren },
                { "PlayerTraitLevel", CheckPlayerTraitLevel },
                { "PlayerSkillLevel", CheckPlayerSkillLevel },
                { "PlayerIsInFaction", CheckPlayerIsInFaction },
                { "PlayerPartySize", CheckPlayerPartySize },
                { "PlayerInBattle", CheckPlayerInBattle },
                { "SettlementCaptured", CheckSettlementCaptured },
                { "LordDead", CheckLordDead },
                { "FactionLeaderDead", CheckFactionLeaderDead },
                { "PlayerCapturedSettlement", CheckPlayerCapturedSettlement },
                { "PlayerHasTroop", CheckPlayerHasTroop }
            };

        /// <summary>
        /// Key into the checker map, matched with the dictionary's default case-sensitive comparer,
        /// so "minage" does not find the MinAge checker.
        /// </summary>
        [XmlAttribute("type")]
        public string Type { get; set; }

        /// <summary>
        /// Kept as raw text, and each checker decides how to read it. For example, MinAge expects
        /// "30", IsMarried expects "true" or "false", and SkillLevel expects "skillId:50".
        /// </summary>
        [XmlAttribute("value")]
        public string Value { get; set; }

        /// <summary>
        /// Evaluates this condition for the hero it is given. Most checkers dereference hero
        /// directly, which is why the null guard runs before the lookup.
        /// </summary>
        public bool IsSatisfied(Hero hero)
        {
            // Only the "None" type tolerates a missing hero. Any other type with a null hero fails
            // here before its checker runs. If hero is non-null and Type is null, TryGetValue
            // throws ArgumentNullException, because Dictionary rejects null keys.
            if (hero == null && this.Type != "None") return false;
            // The lookup goes through the shared static map, so a checker registered later with
            // RegisterCondition is found here for every instance.
            if (ConditionFunctions.TryGetValue(this.Type, out var func))
            {
                // The checker receives Value unchanged, with no trimming or null check, so any
                // parsing rules belong to the checker.
                return func(hero, this.Value);
            }
            // A Type string with no registered checker counts as not satisfied and raises no
            // error.
            return false;
        }

        /// <summary>
        /// Compares with exact, case-sensitive string equality against the hero's StringId.
        /// </summary>
        private static bool CheckHeroId(Hero hero, string value)
        {
            return hero.StringId == value;
        }

        private static bool CheckGender(Hero hero, string value)
        {
            // Any value other than exactly "Male" or "Female" returns false for every hero.
            return (value == "Male" && !hero.IsFemale) || (value == "Female" && hero.IsFemale);
        }

        private static bool CheckMinAge(Hero hero, string value)
        {
            // int.TryParse follows the current culture, and a non-integer value such as "30.5"
            // fails the condition. Age is compared against the parsed integer, so a hero aged 29.9
            // does not pass MinAge 30.
            if (int.TryParse(value, out int age))
            {
                return hero.Age >= age;
            }
            return false;
        }

        private static bool CheckMaxAge(Hero hero, string value)
        {
            // The comparison is inclusive, so MaxAge 40 still passes for a hero whose Age is
            // exactly 40.
            if (int.TryParse(value, out int age))
            {
                return hero.Age <= age;
            }
            return false;
        }

        private static bool CheckIsAlive(Hero hero, string value)
        {
            // bool.TryParse accepts "true" or "false" in any letter case. The value chooses which
            // state must hold, so "false" passes only for dead heroes.
            if (bool.TryParse(value, out bool isAlive))
            {
                return hero.IsAlive == isAlive;
            }
            return false;
        }

        private static bool CheckIsMarried(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool isMarried))
            {
                // Marriage is read from whether Spouse is set. "false" therefore passes for
                // unmarried heroes.
                return (hero.Spouse != null) == isMarried;
            }
            return false;
        }

        private static bool CheckHasChildren(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool hasChildren))
            {
                // Any() is true as soon as one child exists. The count does not matter.
                return hero.Children.Any() == hasChildren;
            }
            return false;
        }

        private static bool CheckIsPregnant(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool isPregnant))
            {
                return hero.IsPregnant == isPregnant;
            }
            return false;
        }

        private static bool CheckIsSpouse(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool isSpouse))
            {
                // The equality operators group left to right, so this reads as (player's spouse is
                // this hero) == isSpouse.
                return Hero.MainHero.Spouse == hero == isSpouse;
            }
            return false;
        }

        private static bool CheckIsChild(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool isChild))
            {
                // Tests whether this hero appears among the player's children, not whether the
                // hero is a child by age.
                return Hero.MainHero.Children.Contains(hero) == isChild;
            }
            return false;
        }

        private static bool CheckIsParent(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool isParent))
            {
                // Passes with "true" when the hero is either the player's father or the player's
                // mother.
                return (Hero.MainHero.Father == hero || Hero.MainHero.Mother == hero) == isParent;
            }
            return false;
        }

        private static bool CheckMinGold(Hero hero, string value)
        {
            if (int.TryParse(value, out int minGold))
            {
                // Gold is the hero's own purse, compared inclusively. The player's gold is checked
                // by PlayerGold instead.
                return hero.Gold >= minGold;
            }
            return false;
        }

        private static bool CheckHasItemType(Hero hero, string value)
        {
            // Items are read from the roster of the party the hero belongs to. A hero with no
            // party fails every item check.
            var items = hero.PartyBelongedTo?.ItemRoster;
            if (items == null) return false;

            return items.Any(item =>
            {
                var itemObject = item.EquipmentElement.Item;
                // Roster elements without an item object never match.
                if (itemObject == null) return false;

                // Maps a fixed set of type names to ItemTypeEnum members. An unlisted name matches
                // nothing, so the whole check returns false.
                switch (value)
                {
                    case "OneHandedWeapon": return itemObject.Type == ItemObject.ItemTypeEnum.OneHandedWeapon;
                    case "TwoHandedWeapon": return itemObject.Type == ItemObject.ItemTypeEnum.TwoHandedWeapon;
                    case "Polearm": return itemObject.Type == ItemObject.ItemTypeEnum.Polearm;
                    case "Bow": return itemObject.Type == ItemObject.ItemTypeEnum.Bow;
                    case "Crossbow": return itemObject.Type == ItemObject.ItemTypeEnum.Crossbow;
                    case "Thrown": return itemObject.Type == ItemObject.ItemTypeEnum.Thrown;
                    case "Shield": return itemObject.Type == ItemObject.ItemTypeEnum.Shield;
                    case "HeadArmor": return itemObject.Type == ItemObject.ItemTypeEnum.HeadArmor;
                    case "BodyArmor": return itemObject.Type == ItemObject.ItemTypeEnum.BodyArmor;
                    case "LegArmor": return itemObject.Type == ItemObject.ItemTypeEnum.LegArmor;
                    case "HandArmor": return itemObject.Type == ItemObject.ItemTypeEnum.HandArmor;
                    case "Cape": return itemObject.Type == ItemObject.ItemTypeEnum.Cape;
                    case "Horse": return itemObject.Type == ItemObject.ItemTypeEnum.Horse;
                    case "HorseHarness": return itemObject.Type == ItemObject.ItemTypeEnum.HorseHarness;
                    default: return false;
                }
            });
        }

        private static bool CheckHasWeaponType(Hero hero, string value)
        {
            var items = hero.PartyBelongedTo?.ItemRoster;
            if (items == null) return false;

            return items.Any(item =>
            {
                var itemObject = item.EquipmentElement.Item;
                // Besides matching the type, the item must define at least one weapon entry.
                // Armor, horse and shield names are not accepted here at all.
                if (itemObject == null || itemObject.Weapons.Count <= 0) return false;

                // Check if weapon type matches
                switch (value)
                {
                    case "OneHandedWeapon": return itemObject.Type == ItemObject.ItemTypeEnum.OneHandedWeapon;
                    case "TwoHandedWeapon": return itemObject.Type == ItemObject.ItemTypeEnum.TwoHandedWeapon;
                    case "Polearm": return itemObject.Type == ItemObject.ItemTypeEnum.Polearm;
                    case "Bow": return itemObject.Type == ItemObject.ItemTypeEnum.Bow;
                    case "Crossbow": return itemObject.Type == ItemObject.ItemTypeEnum.Crossbow;
                    case "Thrown": return itemObject.Type == ItemObject.ItemTypeEnum.Thrown;
                    default: return false;
                }
            });
        }

        private static bool CheckHasSpecificItem(Hero hero, string value)
        {
            var items = hero.PartyBelongedTo?.ItemRoster;
            if (items == null) return false;

            // The null-conditional yields null for an element without an item, and null never
            // equals a real id string.
            return items.Any(item => item.EquipmentElement.Item?.StringId == value);
        }

        private static bool CheckHasItemWorthMoreThan(Hero hero, string value)
        {
            if (!int.TryParse(value, out int minValue)) return false;

            // The roster read here is the player's party, not the given hero's, so the hero
            // argument does not affect the result.
            var items = Hero.MainHero.PartyBelongedTo?.ItemRoster;
            if (items == null) return false;
            
            // The threshold is strict: with value "500", an item worth exactly 500 does not
            // qualify. An element without an item gives a null comparison, which is false.
            return items.Any(item => item.EquipmentElement.Item?.Value > minValue);
        }

        private static bool CheckMinRelation(Hero hero, string value)
        {
            if (int.TryParse(value, out int relation))
            {
                // Relation is measured from the player's hero toward this hero, and the threshold
                // is inclusive.
                return Hero.MainHero.GetRelation(hero) >= relation;
            }
            return false;
        }

        private static bool CheckMaxRelation(Hero hero, string value)
        {
            if (int.TryParse(value, out int relation))
            {
                return Hero.MainHero.GetRelation(hero) <= relation;
            }
            return false;
        }

        private static bool CheckIsEnemy(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool isEnemy))
            {
                // The thresholds are fixed: below -20 counts as enemy, above 20 as friend, and
                // below -50 as rival. A relation of -30 is an enemy but not a rival, and exactly
                // -20 or 20 is neither enemy nor friend.
                return (Hero.MainHero.GetRelation(hero) < -20) == isEnemy;
            }
            return false;
        }

        private static bool CheckIsFriend(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool isFriend))
            {
                // Uses the same relation source as IsEnemy, with the mirrored threshold of 20.
                return (Hero.MainHero.GetRelation(hero) > 20) == isFriend;
            }
            return false;
        }

        private static bool CheckIsRival(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool isRival))
            {
                // Every relation that counts as rival (below -50) also counts as enemy.
                return (Hero.MainHero.GetRelation(hero) < -50) == isRival;
            }
            return false;
        }

        private static bool CheckTraitLevel(Hero hero, string value)
        {
            // Expects "traitId:minLevel". Splitting "X:2" gives ["X","2"], while "X", "X:2:3" or
            // "X:two" fail before any lookup.
            var parts = value.Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[1], out int minLevel))
                return false;

            string traitId = parts[0];
            // An id the object manager does not know resolves to null and fails the condition
            // instead of throwing.
            var trait = Game.Current.ObjectManager.GetObject<TraitObject>(traitId);
            return trait != null && hero.GetTraitLevel(trait) >= minLevel;
        }

        private static bool CheckSkillLevel(Hero hero, string value)
        {
            var parts = value.Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[1], out int minLevel))
                return false;

            string skillId = parts[0];
            var skill = Game.Current.ObjectManager.GetObject<SkillObject>(skillId);
            // The skill value is compared inclusively against the minimum, in the same
            // "skillId:minLevel" format as the trait check.
            return skill != null && hero.GetSkillValue(skill) >= minLevel;
        }

        private static bool CheckIsNoble(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool isNoble))
            {
                // Counts a hero as noble when the hero's occupation is Lord. No other occupation
                // passes with "true".
                return (hero.Occupation == Occupation.Lord) == isNoble;
            }
            return false;
        }

        private static bool CheckIsWanderer(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool isWanderer))
            {
                return hero.IsWanderer == isWanderer;
            }
            return false;
        }

        private static bool CheckIsCompanion(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool isCompanion))
            {
                // A hero is a companion when CompanionOf points at the player's own clan.
                // Companions of other clans count as not companions.
                return (hero.CompanionOf == Hero.MainHero.Clan) == isCompanion;
            }
            return false;
        }

        private static bool CheckIsMerchant(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool isMerchant))
            {
                return (hero.Occupation == Occupation.Merchant) == isMerchant;
            }
            return false;
        }

        private static bool CheckIsArtisan(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool isArtisan))
            {
                return (hero.Occupation == Occupation.Artisan) == isArtisan;
            }
            return false;
        }

        private static bool CheckIsGovernor(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool isGovernor))
            {
                // The hero is a governor whenever GovernorOf holds any settlement.
                return (hero.GovernorOf != null) == isGovernor;
            }
            return false;
        }

        private static bool CheckIsPrisoner(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool isPrisoner))
            {
                return hero.IsPrisoner == isPrisoner;
            }
            return false;
        }

        private static bool CheckIsCaptured(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool isCaptured))
            {
                // Checks for a holding party via PartyBelongedToAsPrisoner, while the IsPrisoner
                // check reads the hero's flag directly.
                return (hero.PartyBelongedToAsPrisoner != null) == isCaptured;
            }
            return false;
        }

        private static bool CheckIsPartyLeader(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool isPartyLeader))
            {
                // A hero with no party yields null, which never equals the hero, so such a hero
                // counts as not a leader.
                return (hero.PartyBelongedTo?.LeaderHero == hero) == isPartyLeader;
            }
            return false;
        }

        private static bool CheckIsWounded(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool isWounded))
            {
                // Any missing hit point counts as wounded, so 99 of 100 is wounded.
                return (hero.HitPoints < hero.MaxHitPoints) == isWounded;
            }
            return false;
        }

        private static bool CheckFactionMember(Hero hero, string value)
        {
            // Passes if the id names either the hero's kingdom or the hero's clan. A clan outside
            // any kingdom can only match by its clan id.
            return (hero.Clan?.Kingdom?.StringId == value) || (hero.Clan?.StringId == value);
        }

        private static bool CheckIsInKingdom(Hero hero, string value)
        {
            // Unlike FactionMember, only a kingdom id matches here.
            return hero.Clan?.Kingdom?.StringId == value;
        }

        private static bool CheckIsInSettlement(Hero hero, string value)
        {
            var settlement = hero.CurrentSettlement;
            // A hero who is not inside any settlement fails every settlement type.
            if (settlement == null) return false;

            switch (value)
            {
                case "Castle": return settlement.IsCastle;
                case "Town": return settlement.IsTown;
                case "Village": return settlement.IsVillage;
                // Only the strings Castle, Town and Village are recognized.
                default: return false;
            }
        }

        private static bool CheckDistanceFromSettlement(Hero hero, string value)
        {
            var parts = value.Split(':');
            // Expects "settlementId:maxDistance". The distance is parsed as a float in the current
            // culture, so the decimal separator follows locale settings.
            if (parts.Length != 2 || !float.TryParse(parts[1], out float maxDistance))
                return false;

            string settlementId = parts[0];
            // Finds the settlement by a linear scan over all settlements.
            var settlement = Settlement.All.FirstOrDefault(s => s.StringId == settlementId);
            // Distance is measured from the hero's party, so a hero with no party fails even when
            // the settlement exists.
            if (settlement == null || hero.PartyBelongedTo == null) return false;

            float distance = Campaign.Current.Models.MapDistanceModel.GetDistance(hero.PartyBelongedTo, settlement);
            // The limit is inclusive: a distance of exactly maxDistance passes.
            return distance <= maxDistance;
        }

        private static bool CheckIsOnMap(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool isOnMap))
            {
                // A hero counts as on the map unless they have a party and that party is not
                // visible. With no party, the inner test is false, its negation is true, and so
                // "true" passes.
                return (!(hero.PartyBelongedTo != null && !hero.PartyBelongedTo.IsVisible) == isOnMap);
            }
            return false;
        }

        private static bool CheckIsInParty(Hero hero, string value)
        {
            var party = MobileParty.All.FirstOrDefault(p => p.StringId == value);
            // An unknown party id fails. Otherwise the hero must belong to exactly that party
            // object.
            return party != null && hero.PartyBelongedTo == party;
        }

        private static bool CheckPartySize(Hero hero, string value)
        {
            if (int.TryParse(value, out int minSize) && hero.PartyBelongedTo != null)
            {
                // TotalManCount is compared inclusively, so size 20 passes for a party of exactly
                // 20.
                return hero.PartyBelongedTo.MemberRoster.TotalManCount >= minSize;
            }
            return false;
        }

        private static bool CheckPartyMorale(Hero hero, string value)
        {
            if (int.TryParse(value, out int minMorale) && hero.PartyBelongedTo != null)
            {
                // The integer threshold is compared inclusively with the party's Morale.
                return hero.PartyBelongedTo.Morale >= minMorale;
            }
            return false;
        }

        private static bool CheckInBattle(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool inBattle))
            {
                // Being in battle means the party has an active MapEvent. A hero with no party
                // counts as not in battle.
                return (hero.PartyBelongedTo?.MapEvent != null) == inBattle;
            }
            return false;
        }

        private static bool CheckIsDayTime(Hero hero, string value)
        {
            // The campaign time modulo 24 is treated as the hour of day, with daytime in the
            // half-open range 6 to 18. For example, 30.5 gives 6.5, which is daytime, and 42 gives
            // 18, which is not.
            bool isDayTime = (Campaign.CurrentTime % 24f) < 18f && (Campaign.CurrentTime % 24f) >= 6f;
            // The daytime flag is computed first, but a value that is not a bool still fails the
            // condition.
            if (bool.TryParse(value, out bool checkDayTime))
            {
                return isDayTime == checkDayTime;
            }
            return false;
        }

        private static bool CheckSeason(Hero hero, string value)
        {
            // Season names must match one of the four cases exactly, or the check fails.
            var currentSeason = CampaignTime.Now.GetSeasonOfYear;
            switch (value)
            {
                case "Spring": return currentSeason == CampaignTime.Seasons.Spring;
                case "Summer": return currentSeason == CampaignTime.Seasons.Summer;
                case "Autumn": return currentSeason == CampaignTime.Seasons.Autumn;
                case "Winter": return currentSeason == CampaignTime.Seasons.Winter;
                default: return false;
            }
        }

        private static bool CheckGameYear(Hero hero, string value)
        {
            if (int.TryParse(value, out int minYear))
            {
                // The year is a minimum, compared inclusively against the current campaign year.
                return CampaignTime.Now.GetYear >= minYear;
            }
            return false;
        }

        private static bool CheckDayOfYear(Hero hero, string value)
        {
            if (int.TryParse(value, out int minDay))
            {
                // Also a minimum. No maximum is applied, so DayOfYear 100 passes from day 100 to
                // the end of the year.
                return CampaignTime.Now.GetDayOfYear >= minDay;
            }
            return false;
        }

        private static bool CheckClanTier(Hero hero, string value)
        {
            if (int.TryParse(value, out int minTier))
            {
                // This is a lifted comparison: if the player has no clan, Tier is null and the
                // result is false.
                return Hero.MainHero.Clan?.Tier >= minTier;
            }
            return false;
        }

        private static bool CheckPlayerGold(Hero hero, string value)
        {
            if (int.TryParse(value, out int minGold))
            {
                return Hero.MainHero.Gold >= minGold;
            }
            return false;
        }

        private static bool CheckRenown(Hero hero, string value)
        {
            if (int.TryParse(value, out int minRenown))
            {
                // Renown comes from the player's clan, and is also false when that clan is
                // missing.
                return Hero.MainHero.Clan?.Renown >= minRenown;
            }
            return false;
        }

        private static bool CheckPlayerIsMarried(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool isMarried))
            {
                // This reads the player's own spouse and ignores the hero argument, unlike
                // IsMarried.
                return (Hero.MainHero.Spouse != null) == isMarried;
            }
            return false;
        }

        private static bool CheckPlayerHasChildren(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool hasChildren))
            {
                return Hero.MainHero.Children.Any() == hasChildren;
            }
            return false;
        }

        private static bool CheckPlayerTraitLevel(Hero hero, string value)
        {
            var parts = value.Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[1], out int minLevel))
                return false;

            string traitId = parts[0];
            var trait = Game.Current.ObjectManager.GetObject<TraitObject>(traitId);
            // Uses the same "traitId:minLevel" parsing as TraitLevel, applied to the player's
            // hero.
            return trait != null && Hero.MainHero.GetTraitLevel(trait) >= minLevel;
        }

        private static bool CheckPlayerSkillLevel(Hero hero, string value)
        {
            var parts = value.Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[1], out int minLevel))
                return false;

            string skillId = parts[0];
            var skill = Game.Current.ObjectManager.GetObject<SkillObject>(skillId);
            // Uses the same "skillId:minLevel" parsing as SkillLevel, applied to the player's
            // hero.
            return skill != null && Hero.MainHero.GetSkillValue(skill) >= minLevel;
        }

        private static bool CheckPlayerIsInFaction(Hero hero, string value)
        {
            // Matches the player's kingdom id or the player's clan id, the same rule FactionMember
            // applies to the hero.
            return (Hero.MainHero.Clan?.Kingdom?.StringId == value) || 
                   (Hero.MainHero.Clan?.StringId == value);
        }

        private static bool CheckPlayerPartySize(Hero hero, string value)
        {
            if (int.TryParse(value, out int minSize) && Hero.MainHero.PartyBelongedTo != null)
            {
                // Reads the party the player's hero belongs to. The player-troop check reads
                // MobileParty.MainParty instead.
                return Hero.MainHero.PartyBelongedTo.MemberRoster.TotalManCount >= minSize;
            }
            return false;
        }

        // Check if the owner clan of the given settlement is at war with the player's clan
        private static bool CheckSettlementCaptured(Hero hero, string value)
        {
            var settlement = Settlement.All.FirstOrDefault(s => s.StringId == value);
            if (settlement == null) return false;
            
            // An unknown settlement id fails first. Otherwise only the war state between the owner
            // clan and the player clan decides the result.
            return settlement.OwnerClan.IsAtWarWith(Clan.PlayerClan);
        }

        // Check if player is in battle
        private static bool CheckPlayerInBattle(Hero hero, string value)
        {
            if (bool.TryParse(value, out bool inBattle))
            {
                // Uses the same MapEvent test as InBattle, applied to the player's party. A player
                // without a party counts as not in battle.
                return (Hero.MainHero.PartyBelongedTo?.MapEvent != null) == inBattle;
            }
            return false;
        }

        // Check if a lord is dead by his ID
        private static bool CheckLordDead(Hero hero, string value)
        {
            // Find the lord hero by ID
            var lordHero = Hero.DeadOrDisabledHeroes.FirstOrDefault(h => h.StringId == value);
            
            // If the hero doesn't exist or isn't dead, return false
            return lordHero != null && !lordHero.IsAlive;
        }

        /// <summary>
        /// Uses the same lookup as LordDead: any hero id is accepted, and nothing here checks that
        /// the hero leads a faction. The IsAlive test sets aside entries in the dead-or-disabled
        /// list that are still alive.
        /// </summary>
        private static bool CheckFactionLeaderDead(Hero hero, string value)
        {
            // Find the faction leader by ID
            var factionLeader = Hero.DeadOrDisabledHeroes.FirstOrDefault(h => h.StringId == value);
            
            // If the hero doesn't exist or isn't dead, return false
            return factionLeader != null && !factionLeader.IsAlive;
        }

        private static bool CheckPlayerCapturedSettlement(Hero hero, string value)
        {
            var settlement = Settlement.All.FirstOrDefault(s => s.StringId == value);
            if (settlement == null) return false;
            
            // Passes whenever the player's clan currently owns the settlement, however it came to
            // own it.
            return settlement.OwnerClan == Hero.MainHero.Clan;
        }

        // Check if player has a specific troop in their party
        private static bool CheckPlayerHasTroop(Hero hero, string value)
        {
            // Split the value to get troop ID and minimum count
            var parts = value.Split(':');
            // minCount must be positive, so "troopId:0" fails here rather than always passing.
            if (parts.Length != 2 || !int.TryParse(parts[1], out int minCount) || minCount <= 0)
                return false;

            string troopId = parts[0];
            // The troop is resolved as a CharacterObject, and an unknown id fails.
            var troop = Game.Current.ObjectManager.GetObject<CharacterObject>(troopId);
            if (troop == null) return false;

            // The player's main party is used directly, so the given hero plays no part in this
            // check.
            var party = MobileParty.MainParty;
            if (party == null) return false;

            // Count how many of this troop type are in the player's party
            int count = party.MemberRoster.GetTroopCount(troop);
            // Inclusive: "troopId:5" passes with exactly five of that troop in the roster.
            return count >= minCount;
        }

        // Add your own condition check by registering it
        public static void RegisterCondition(string type, Func<Hero, string, bool> conditionFunc)
        {
            // Indexer assignment adds a new type or replaces an existing one, including a built-in
            // such as "MinAge". Since the map is static, the change applies to every condition
            // evaluated afterwards.
            ConditionFunctions[type] = conditionFunc;
        }
    }
}
