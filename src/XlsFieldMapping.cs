/*
 * Translates the column names of three spreadsheet tables (skills, items and monsters) into
 * Chinese display labels, and translates labels back into column names. Each table has its own
 * dictionary whose keys ignore case, and a shared attribute dictionary covers the stat columns
 * used by items and monsters. GetFieldMapping picks the table dictionary from the table name.
 * GetChineseFieldName looks in that dictionary first and in the attribute dictionary second, and
 * GetEnglishFieldName searches the same two in the same order. When neither holds a match, both
 * return their input unchanged.
 */
using System.Collections.Generic;

namespace AldaLia
{
    /// <summary>
    /// XLS字段映射配置类
    /// 定义XLS文件中各表字段与中文名称的映射
    /// </summary>
    public static class XlsFieldMapping
    {
        /// <summary>
        /// 技能表（magic）字段映射
        /// </summary>
        public static readonly Dictionary<string, string> MagicFields = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            // 基础信息
            { "MagID", "技能ID" },
            { "MagName", "技能名称" },
            { "EffectType", "角色动作效果" },
            { "Effect", "技能动画效果" },
            { "Spell", "等级影响魔法值" },
            { "Power", "等级伤害下限" },
            { "Maxpower", "等级伤害上限" },
            { "DefSpell", "魔法值" },
            { "DefPower", "基础伤害下限" },
            { "DefMaxPower", "伤害上限" },
            { "Job", "职业" },

            // 技能升级需求字段 - 完整10级体系
            { "NeedL1", "1升2需求等级" },
            { "L1Train", "1升2需求熟练度" },
            { "NeedL2", "2升3需求等级" },
            { "L2Train", "2升3需求熟练度" },
            { "NeedL3", "3升4需求等级" },
            { "L3Train", "3升4需求熟练度" },
            { "NeedL4", "4升5需求等级" },
            { "L4Train", "4升5需求熟练度" },
            { "NeedL5", "5升6需求等级" },
            { "L5Train", "5升6需求熟练度" },
            { "NeedL6", "6升7需求等级" },
            { "L6Train", "6升7需求熟练度" },
            { "NeedL7", "7升8需求等级" },
            { "L7Train", "7升8需求熟练度" },
            { "NeedL8", "8升9需求等级" },
            { "L8Train", "8升9需求熟练度" },
            { "NeedL9", "9升10需求等级" },
            { "L9Train", "9升10需求熟练度" },
            { "NeedL10", "10升11需求等级" },
            { "L10Train", "10升11需求熟练度" },
            { "Delay", "技能延时(毫秒)" },
            { "SkillCD", "技能CD(毫秒)" },
            { "QSkill", "强化技能" },
            { "ActRange", "技能范围" },
            { "ActRate", "伤害攻击力倍数" },
            { "Descr", "是否英雄技能（0或为空=人物 1=英雄）" }
        };

        /// <summary>
        /// 物品表（stditems）字段映射
        /// </summary>
        public static readonly Dictionary<string, string> StdItemsFields = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            // 基础信息
            { "Idx", "物品序号" },
            { "Name", "名称" },
            { "StdMode", "分类" },
            { "Shape", "效果" },
            { "Weight", "重量" },
            { "Anicount", "负重值(外观)" },
            { "Source", "暂留" },
            { "Reserved", "暂留" },
            { "Looks", "背包显示" },

            // 耐久度系统
            { "DuraMax", "持久度" },
            { "Attribute", "属性" },

            // 使用条件
            { "Need", "使用条件" },
            { "NeedLevel", "使用等级" },
            { "Price", "出售价格" },

            // 视觉效果
            { "Color", "颜色" },
            { "OverLap", "叠加物品" },
            { "Suit", "套装ID" },
            { "Article", "物品规则" },
            { "Job", "使用职业" },
            { "effectParam", "道具特殊效果参数" },
            { "Desc", "备注" },

            // 特殊功能
            { "Expand1", "生肖盒首饰盒参数" },
            { "HairShow", "发型斗笠武器裸模显示控制" },

            // 商业功能
            { "auctionby", "拍卖行分类" },
            { "Insurance", "装备投保" },

            // 高级功能
            { "LookSource", "物品Tips隐藏收缩物品来源信息开关" },
            { "rizhi", "物品后台查询日志" },
            { "ITEMPAEAM1", "自定义字符分类1" },
            { "ITEMPAEAM2", "自定义字符分类2" }
        };

        /// <summary>
        /// 怪物表（monster）字段映射
        /// </summary>
        public static readonly Dictionary<string, string> MonsterFields = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            // 基础信息
            { "IDX", "怪物IDX" },
            { "Name", "怪物名称" },
            { "Race", "行为代码" },
            { "RaceImg", "攻击代码" },
            { "Appr", "怪物形象" },
            { "Lvl", "怪物等级" },
            { "Undead", "是否为不死系" },
            { "CoolEye", "是否主动攻击" },
            { "Exp", "经验值" },
            { "Attribute", "属性" },
            { "SPEED", "敏捷" },
            { "HIT", "攻击命中率" },
            { "WALK_SPD", "行走速度间隔" },
            { "WALKSTEP", "行走步伐" },
            { "WALKWAIT", "行走等待时间" },
            { "ATTACK_SPD", "攻击速度间隔" },

            // 怪物特有属性
            { "ShapeAmplify", "形象放大倍数" },
            { "Color", "怪物颜色" },
            { "RehealthCd", "回血间隔" },
            { "ViewRange", "视野范围" },
            { "IsBoss", "是否为BOSS" },
            { "GuardRange", "守护范围" },
            { "zidingyi", "自定义字段" }
        };

        /// <summary>
        /// 属性字段映射（物品表和怪物表共用）
        /// </summary>
        public static readonly Dictionary<string, string> AttributeFields = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            // 基础属性
            { "HP", "生命值" },
            { "MP", "魔法值" },
            { "DC", "攻击下限" },
            { "DC2", "攻击上限" },
            { "MC", "魔法下限" },
            { "MC2", "魔法上限" },
            { "SC", "道术下限" },
            { "SC2", "道术上限" },
            { "AC", "防御下限" },
            { "AC2", "防御上限" },
            { "MAC", "魔防下限" },
            { "MAC2", "魔防上限" },
            { "HIT", "准确" },
            { "SPEED", "敏捷" },
            { "X15", "魔法躲避" },
            { "X16", "毒物躲避" },
            { "X17", "中毒恢复" },
            { "X18", "体力恢复" },
            { "X19", "魔法恢复" },
            { "X20", "攻击速度" },

            // 暴击系统
            { "X21", "暴击几率增加" },
            { "X22", "暴击伤害增加" },

            // 伤害系统
            { "X25", "增加攻击伤害" },
            { "X26", "物理伤害减少" },
            { "X27", "魔法伤害减少" },
            { "X28", "忽视目标防御" },
            { "X29", "所有伤害反弹" },
            { "X30", "人物体力增加" },
            { "X31", "人物魔力增加" },
            { "X32", "增加目标爆率" },

            // 特殊属性
            { "X38", "神圣" },
            { "LUCK", "幸运" }
        };

        /// <summary>
        /// 根据表名获取对应的字段映射
        /// </summary>
        public static Dictionary<string, string> GetFieldMapping(string tableName)
        {
            // Table names match regardless of case. Null, or any other name, produces a new empty
            // dictionary on each call, so only AttributeFields can match in that case. The three
            // named tables return the shared static dictionaries themselves.
            return tableName?.ToUpper() switch
            {
                "MAGIC" => MagicFields,
                "STDITEMS" => StdItemsFields,
                "MONSTER" => MonsterFields,
                _ => new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// 获取字段的中文名称
        /// </summary>
        public static string GetChineseFieldName(string tableName, string fieldName)
        {
            var mapping = GetFieldMapping(tableName);
            // Table columns take precedence over attribute columns. For the monster table, "HIT"
            // returns "攻击命中率" from MonsterFields, not "准确" from AttributeFields, and because keys
            // ignore case "hit" gives the same result.
            if (mapping.ContainsKey(fieldName))
            {
                return mapping[fieldName];
            }

            // 检查属性字段映射
            if (AttributeFields.ContainsKey(fieldName))
            {
                // Reached when the table has no such column. For example, "hp" on the item table
                // misses StdItemsFields, then finds "生命值" here.
                return AttributeFields[fieldName];
            }

            return fieldName; // 如果没有映射，返回原始字段名
        }

        /// <summary>
        /// 获取字段的英文名称（从中文名称反向查找）
        /// </summary>
        public static string GetEnglishFieldName(string tableName, string chineseName)
        {
            var mapping = GetFieldMapping(tableName);
            // The reverse lookup scans the values one by one with an exact ordinal string
            // comparison, so the label must match character for character. Ignoring case applies
            // only to the keys, not to this search.
            foreach (var kvp in mapping)
            {
                if (kvp.Value == chineseName)
                {
                    // Several keys can share one label, such as "Source" and "Reserved", which are
                    // both "暂留" in the item table. The key returned is whichever one the
                    // enumeration reaches first.
                    return kvp.Key;
                }
            }

            // 检查属性字段映射
            foreach (var kvp in AttributeFields)
            {
                // This scan runs only when the table has no matching label, so a table label wins
                // over an attribute label, as in the forward lookup.
                if (kvp.Value == chineseName)
                {
                    return kvp.Key;
                }
            }

            return chineseName; // 如果没有映射，返回原始中文名
        }
    }
}
