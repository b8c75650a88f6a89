/*
 * Holds column widths and Chinese column labels for the three displayed game tables (items,
 * monsters, skills), table-name translations in both directions, a map from file-name spellings to
 * one chosen casing, and the set of tables to show. The base widths become screen pixels through
 * one DPI factor, which is measured once and cached. GetFieldWidthMapping multiplies each base
 * width by that factor, applies a floor of 30, and caches the result per lower-cased table name in
 * a dictionary that ignores key case. GetFieldChineseMapping builds a case-insensitive copy of the
 * label table in the same way. After a DPI change, ResetDpiCache must run so the factor and the
 * scaled widths are computed again; the label copies are kept.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace AldaLia
{
    /// <summary>
    /// 数据库表格常量定义
    /// </summary>
    public static class DatabaseConstants
    {
        /// <summary>
        /// 列头高度
        /// </summary>
        public const int ColumnHeadersHeight = 53;

        /// <summary>
        /// 基础默认列宽度（DPI 100% 时的基准值）
        /// </summary>
        public const int BaseDefaultColumnWidth = 100;

        /// <summary>
        /// 基础最小列宽度（DPI 100% 时的基准值）
        /// </summary>
        public const int BaseMinimumColumnWidth = 60;

        /// <summary>
        /// 列宽调整延迟时间（毫秒）
        /// </summary>
        public const int ColumnWidthAdjustmentDelay = 200;

        /// <summary>
        /// StdItems表格字段宽度映射
        /// </summary>
        public static readonly Dictionary<string, int> StdItemsFieldWidths = new Dictionary<string, int>
        {
            // 基本信息字段
            { "Idx", 70 },              // 序号
            { "Name", 200 },            // 物品名称
            { "StdMode", 95 },          // 分类
            { "Shape", 80 },            // 外观
            { "Weight", 80 },           // 重量
            { "AniCount", 95 },         // 触发序号
            { "Source", 70 },           // 来源
            { "Reserved", 95 },         // 保留
            { "Looks", 80 },            // 内观
            { "NeedIdentify", 90 },     // 是否需鉴定（缩短）
            { "Lighting", 70 },         // 发光特效

            // 使用与属性字段
            { "Dura", 70 },             // 耐久度
            { "Need", 90 },             // 使用需求
            { "NeedLevel", 105 },       // 需要等级
            { "Price", 80 },            // 价格
            { "Stock", 90 },            // 库存数量

            // 防御与攻击字段
            { "AC", 90 },               // 防御下限
            { "AC2", 90 },              // 防御上限
            { "MAC", 90 },              // 魔御下限
            { "MAC2", 90 },             // 魔御上限
            { "DC", 90 },               // 攻击下限
            { "DC2", 90 },              // 攻击上限
            { "MC", 90 },               // 魔法
            { "MC2", 90 },              // 魔法
            { "SC", 90 },               // 道术
            { "SC2", 90 },              // 道术

            // 特殊效果字段
            { "HP", 100 },              // 血量提升
            { "MP", 100 },              // 蓝量提升
            { "DuraMax", 100 },         // 持久
            { "Color", 100 },           // 颜色
            { "OverLap", 100 },         // 是否折叠
            { "Light", 100 },           // 发光特效
            { "Horse", 100 },           // 骑马特效

            // 扩展属性字段
            { "Element", 100 },         // 暴击几率
            { "Element1", 100 },        // 攻击伤害
            { "Element2", 100 },        // 伤害吸收
            { "Element3", 100 },        // 魔法防御
            { "Element4", 100 },        // 忽视防御
            { "Element5", 100 },        // 伤害反弹
            { "Element6", 100 },        // 人物暴率
            { "Element7", 100 },        // 体力增加
            { "Element8", 100 },        // 魔力增加
            { "Element9", 100 },        // 怒气恢复
            { "Element10", 100 },       // 合击伤害
            { "Element11", 100 },       // 怪物暴率
            { "Element12", 100 },       // 防暴几率
            { "Element13", 100 },       // 防止麻痹
            { "Element14", 100 },       // 防止护身
            { "Element15", 100 },       // 防止复活
            { "Element16", 100 },       // 防止全毒
            { "Element17", 100 },       // 防止诱惑
            { "Element18", 100 },       // 防止火墙
            { "Element19", 100 },       // 防止冰冻
            { "Element20", 100 },       // 防止蛛网
            { "Element21", 100 },       // 致命一击几率
            { "Element22", 100 },       // 致命一击伤害增加
            { "Element23", 100 },       // 致命一击防御
            { "Element24", 100 },       // 暴击抗性
            { "Element25", 100 },       // 攻击伤害抗性
            { "Element26", 100 },       // 杀怪经验倍率
            { "Expand1", 100 },         // 扩展字段1
            { "Expand2", 100 },         // 扩展字段2
            { "Expand3", 100 },         // 扩展字段3
            { "Expand4", 100 },         // 扩展字段4
            { "Expand5", 100 },         // 扩展字段5
            { "Expand6", 100 },         // 扩展字段6
            { "Expand7", 100 },         // 扩展字段7
            { "Expand8", 100 },         // 扩展字段8
            { "Expand9", 100 },         // 扩展字段9
            { "Expand10", 100 },        // 扩展字段10

            // 职业与属性字段
            { "Job", 60 },             // 职业
            { "Luck", 60 },             // 幸运值
            { "AccuracyPoint", 80 },    // 准确
            { "MagicPoint", 80 },       // 魔法
            { "AgilityPoint", 80 },     // 敏捷
            { "AntiMagic", 80 },        // 魔法抵抗
            { "Poisoning", 80 },        // 中毒抗性
            { "freezing", 80 },         // 冰冻抗性
            { "Tox", 60 },              // 毒素

            // 高级属性字段
            { "Strong", 70 },           // 强度
            { "MagicResist", 80 },      // 魔法抵抗
            { "PoisonResist", 80 },     // 毒抗
            { "HealthRecover", 90 },    // 生命恢复
            { "SpellRecover", 90 },     // 魔法恢复
            { "AntiPoison", 80 },       // 解毒能力
            { "MoveSpeed", 80 },        // 移动速度
            { "CriticalRate", 80 },     // 暴击率

            // 商业字段
            { "InsuranceCurrency", 100 }, // 保金类型
            { "InsuranceGold", 100 },   // 投保金额

            // Value字段
            { "Value1", 100 },          // 暴击几率增加
            { "Value2", 100 },          // 增加攻击伤害
            { "Value3", 100 },          // 物理伤害减少
            { "Value4", 100 },          // 魔法伤害减少
            { "Value5", 100 },          // 忽视目标防御
            { "Value6", 100 },          // 所有伤害反弹
            { "Value7", 100 },          // 增加目标爆率
            { "Value8", 100 }           // 人物体力增加
        };

        /// <summary>
        /// Monster表格字段宽度映射
        /// </summary>
        public static readonly Dictionary<string, int> MonsterFieldWidths = new Dictionary<string, int>
        {
            { "Name", 200 },           // 怪物名称
            { "Race", 70 },            // 类型
            { "RaceImg", 90 },         // 图像
            { "Appr", 95 },            // 怪物外观
            { "Lvl", 95 },             // 怪物等级
            { "Undead", 90 },          // 不死系
            { "CoolEye", 90 },         // 反隐身
            { "Exp", 80 },             // 经验值
            { "HP", 80 },              // 血量
            { "MP", 80 },              // 蓝量
            { "AC", 90 },              // 防御=防御下限
            { "MAC", 90 },             // 魔御=魔防下限
            { "DC", 90 },              // 攻击下限
            { "DCMAX", 90 },           // 攻击上限
            { "MC", 90 },              // 魔法
            { "SC", 90 },              // 道术
            { "SPEED", 70 },           // 敏捷
            { "HIT", 80 },             // 命中率
            { "WALK_SPD", 105 },       // 移动速度（缩短）
            { "WalkStep", 105 },       // 行走步伐
            { "WaLkWait", 105 },       // 行走等待
            { "ATTACK_SPD", 130 },     // 攻击速度（缩短）
            { "AttackState", 120 },    // 攻击状态
            { "ExploreItem", 120 },    // 探索物品
            { "AttackSource", 125 },   // 攻击来源
            { "DisableSimpleActor", 180 } // 禁用简单角色
        };

        /// <summary>
        /// Magic表格字段宽度映射
        /// </summary>
        public static readonly Dictionary<string, int> MagicFieldWidths = new Dictionary<string, int>
        {
            { "MagID", 98 },           // 序号
            { "MagName", 150 },        // 技能名称
            { "EffectType", 110 },     // 效果
            { "Job", 60 },             // 职业
            { "Effect", 90 },          // 技能效果
            { "Spell", 90 },           // 技能消耗
            { "Power", 90 },           // 伤害下限
            { "MaxPower", 105 },       // 伤害上限
            { "DefSpell", 100 },       // 升级魔法值
            { "DefPower", 100 },       // 升级伤害下限
            { "DefMaxPower", 140 },    // 升级伤害上限
            { "NeedL1", 90 },          // 1级等级
            { "L1Train", 100 },        // 1级熟练度
            { "NeedL2", 90 },          // 2级等级
            { "L2Train", 100 },        // 2级熟练度
            { "NeedL3", 90 },          // 3级等级
            { "L3Train", 100 },        // 3级熟练度
            { "NeedL4", 90 },          // 4级等级
            { "L4Train", 100 },        // 4级熟练度
            { "NeedL5", 90 },          // 5级等级
            { "L5Train", 100 },        // 5级熟练度
            { "NeedL6", 90 },          // 6级等级
            { "L6Train", 100 },        // 6级熟练度
            { "NeedL7", 90 },          // 7级等级
            { "L7Train", 100 },        // 7级熟练度
            { "NeedL8", 90 },          // 8级等级
            { "L8Train", 100 },        // 8级熟练度
            { "NeedL9", 90 },          // 9级等级
            { "L9Train", 100 },        // 9级熟练度
            { "NeedL10", 95 },         // 10级等级
            { "L10Train", 115 },       // 10级熟练度
            { "NeedL11", 95 },         // 11级等级
            { "L11Train", 115 },       // 11级熟练度
            { "NeedL12", 95 },         // 12级等级
            { "L12Train", 115 },       // 12级熟练度
            { "NeedL13", 95 },         // 13级等级
            { "L13Train", 115 },       // 13级熟练度
            { "NeedL14", 95 },         // 14级等级
            { "L14Train", 115 },       // 14级熟练度
            { "NeedL15", 95 },         // 15级等级
            { "L15Train", 115 },       // 15级熟练度
            { "MaxTrainLv", 115 },     // 可修炼等级
            { "CanUpgrade", 120 },     // 是否可升级
            { "MaxUpgradeLv", 150 }    // 升级上限
        };

        /// <summary>
        /// 不区分大小写的字段宽度映射缓存
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, int>> _caseInsensitiveMappingCache = new Dictionary<string, Dictionary<string, int>>();

        /// <summary>
        /// StdItems表格字段中文标识映射
        /// </summary>
        public static readonly Dictionary<string, string> StdItemsFieldChineseMapping = new Dictionary<string, string>
        {
            { "Idx", "序号" },
            { "Name", "物品名称" },
            { "ID", "物品ID" },
            { "StdMode", "分类" },
            { "Shape", "外观" },
            { "Weight", "重量" },
            { "AniCount", "触发序号" },
            { "Source", "来源" },
            { "Reserved", "保留" },
            { "Looks", "内观" },
            { "NeedIdentify", "是否需鉴定" },
            { "Light", "发光特效" },
            { "Dura", "耐久度" },
            { "reserved_2", "保留2" },
            { "Need", "使用需求" },
            { "NeedLevel", "需要等级" },
            { "Price", "价格" },
            { "Stock", "库存数量" },
            { "AC", "防御下限" },
            { "AC2", "防御上限" },
            { "MAC", "魔御下限" },
            { "MAC2", "魔御上限" },
            { "DC", "攻击下限" },
            { "DC2", "攻击上限" },
            { "DuraMax", "持久" },
            { "HP", "血量提升" },
            { "MP", "蓝量提升" },
            { "MC", "魔法" },
            { "MC2", "魔法" },
            { "SC", "道术" },
            { "SC2", "道术" },
            { "AntiMagic", "魔法抵抗" },
            { "Poisoning", "中毒抗性" },
            { "freezing", "冰冻抗性" },
            { "NeedIdentify_1", "确认需鉴定" },
            { "Tox", "毒素" },
            { "Color", "颜色" },
            { "Overlap", "是否折叠" },
            { "Horse", "骑马特效" },
            { "Strong", "强度" },
            { "MagicResist", "魔法抵抗" },
            { "PoisonResist", "毒抗" },
            { "HealthRecover", "生命恢复" },
            { "SpellRecover", "魔法恢复" },
            { "AntiPoison", "解毒能力" },
            { "MoveSpeed", "移动速度" },
            { "Luck", "幸运值" },
            { "CriticalRate", "暴击率" },
            { "Element", "暴击几率" },
            { "Element1", "攻击伤害" },
            { "Element2", "伤害吸收" },
            { "Element3", "魔法防御" },
            { "Element4", "忽视防御" },
            { "Element5", "伤害反弹" },
            { "Element6", "人物暴率" },
            { "Element7", "体力增加" },
            { "Element8", "魔力增加" },
            { "Element9", "怒气恢复" },
            { "Element10", "合击伤害" },
            { "Element11", "怪物暴率" },
            { "Element12", "防暴几率" },
            { "Element13", "防止麻痹" },
            { "Element14", "防止护身" },
            { "Element15", "防止复活" },
            { "Element16", "防止全毒" },
            { "Element17", "防止诱惑" },
            { "Element18", "防止火墙" },
            { "Element19", "防止冰冻" },
            { "Element20", "防止蛛网" },
            { "Element21", "致命一击几率" },
            { "Element22", "致命一击伤害增加" },
            { "Element23", "致命一击防御" },
            { "Element24", "暴击抗性" },
            { "Element25", "攻击伤害抗性" },
            { "Element26", "杀怪经验倍率" },
            { "Job", "职业" },
            { "Value1", "暴击几率增加" },
            { "Value2", "增加攻击伤害" },
            { "Value3", "物理伤害减少" },
            { "Value4", "魔法伤害减少" },
            { "Value5", "忽视目标防御" },
            { "Value6", "所有伤害反弹" },
            { "Value7", "增加目标爆率" },
            { "Value8", "人物体力增加" },
            { "Value9", "人物魔力增加" },
            { "Value10", "怒气恢复增加" },
            { "Value11", "合击伤害增加" },
            { "InsuranceGold", "投保金额" },
            { "InsuranceCurrency", "保金类型" }
        };

        /// <summary>
        /// Monster表格字段中文标识映射
        /// </summary>
        public static readonly Dictionary<string, string> MonsterFieldChineseMapping = new Dictionary<string, string>
        {
            { "Idx", "序号" },
            { "Name", "怪物名称" },
            { "Race", "类型" },
            { "RaceImg", "图像" },
            { "Appr", "怪物外观" },
            { "Lvl", "怪物等级" },
            { "Undead", "不死系" },
            { "CoolEye", "反隐身" },
            { "Exp", "经验值" },
            { "AC", "防御" },
            { "MAC", "魔御" },
            { "DC", "攻击下限" },
            { "DCMAX", "攻击上限" },
            { "MC", "魔法" },
            { "SC", "道术" },
            { "SPEED", "敏捷" },
            { "HIT", "命中率" },
            { "WALK_SPD", "移动速度" },
            { "WalkStep", "行走步伐" },
            { "WaLkWait", "行走等待" },
            { "ATTACK_SPD", "攻击速度" },
            { "AttackState", "攻击状态" },
            { "ExploreItem", "探索物品" },
            { "AttackSource", "攻击来源" },
            { "DisableSimpleActor", "禁用简单角色" }
        };

        /// <summary>
        /// Magic表格字段中文标识映射
        /// </summary>
        public static readonly Dictionary<string, string> MagicFieldChineseMapping = new Dictionary<string, string>
        {
            { "MagID", "序号" },
            { "MagName", "技能名称" },
            { "EffectType", "效果" },
            { "Effect", "技能效果" },
            { "Job", "职业" },
            { "Spell", "技能消耗" },
            { "Power", "伤害下限" },
            { "MaxPower", "伤害上限" },
            { "DefSpell", "升级魔法值" },
            { "DefPower", "升级伤害下限" },
            { "DefMaxPower", "升级伤害上限" },
            { "NeedL1", "1级等级" },
            { "L1Train", "1级熟练度" },
            { "NeedL2", "2级等级" },
            { "L2Train", "2级熟练度" },
            { "NeedL3", "3级等级" },
            { "L3Train", "3级熟练度" },
            { "NeedL4", "4级等级" },
            { "L4Train", "4级熟练度" },
            { "NeedL5", "5级等级" },
            { "L5Train", "5级熟练度" },
            { "NeedL6", "6级等级" },
            { "L6Train", "6级熟练度" },
            { "NeedL7", "7级等级" },
            { "L7Train", "7级熟练度" },
            { "NeedL8", "8级等级" },
            { "L8Train", "8级熟练度" },
            { "NeedL9", "9级等级" },
            { "L9Train", "9级熟练度" },
            { "NeedL10", "10级等级" },
            { "L10Train", "10级熟练度" },
            { "NeedL11", "11级等级" },
            { "L11Train", "11级熟练度" },
            { "NeedL12", "12级等级" },
            { "L12Train", "12级熟练度" },
            { "NeedL13", "13级等级" },
            { "L13Train", "13级熟练度" },
            { "NeedL14", "14级等级" },
            { "L14Train", "14级熟练度" },
            { "NeedL15", "15级等级" },
            { "L15Train", "15级熟练度" },
            { "MaxTrainLv", "可修炼等级" },
            { "CanUpgrade", "是否可升级" },
            { "MaxUpgradeLv", "升级上限" }
        };

        /// <summary>
        /// 不区分大小写的字段中文标识映射缓存
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> _caseInsensitiveChineseMappingCache = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// 表名映射（英文到中文）
        /// </summary>
        public static readonly Dictionary<string, string> TableChineseMapping = new Dictionary<string, string>
        {
            { "StdItems", "物品" },
            { "Monster", "怪物" },
            { "Magic", "技能" }
        };

        /// <summary>
        /// 表名映射（中文到英文）- 用于内部查询
        /// </summary>
        public static readonly Dictionary<string, string> ChineseToEnglishMapping = new Dictionary<string, string>
        {
            { "物品", "StdItems" },
            { "怪物", "Monster" },
            { "技能", "Magic" }
        };

        /// <summary>
        /// 数据库文件名映射（小写文件名到实际文件名）
        /// 用于处理不同大小写的数据库文件名
        /// </summary>
        public static readonly Dictionary<string, string> DatabaseFileMapping = new Dictionary<string, string>
        {
            // SQLite数据库文件
            { "ApexM2.db", "ApexM2.DB" },
            { "GEEM2.db", "GEEM2.DB" },
            { "BlueM2.db", "BlueM2.DB" },
            { "HeroDB.db", "HeroDB.DB" },
            { "FDB.db", "FDB.DB" },
            { "Mir.db", "Mir.DB" },
            { "Hum.db", "Hum.DB" },
            { "Hum2.db", "Hum2.DB" },

            // MDB数据库文件（处理HeroDB.MDB → heroDB.mdb的情况）
            { "HeroDB.MDB", "HeroDB.MDB" },
            { "herodb.mdb", "HeroDB.MDB" },
            { "HeroDB.mdb", "HeroDB.MDB" },
            { "HERODB.MDB", "HeroDB.MDB" },
            { "ApexM2.mdb", "ApexM2.MDB" },
            { "GEEM2.mdb", "GEEM2.MDB" },
            { "BlueM2.mdb", "BlueM2.MDB" },
            { "FDB.mdb", "FDB.MDB" },
            { "Mir.mdb", "Mir.MDB" }
        };

        /// <summary>
        /// 显示的表列表
        /// </summary>
        public static readonly HashSet<string> DisplayTables = new HashSet<string>
        {
            "StdItems",
            "Monster",
            "Magic"
        };

        #region 获取当前屏幕DPI缩放因子

        /// <summary>
        /// Caches the measured scale factor. Null means it has not been measured yet, or was
        /// cleared by ResetDpiCache. Once set, every caller gets this value until that reset, even
        /// if the screen DPI changes in between.
        /// </summary>
        private static float? _cachedDpiScale = null;

        /// <summary>
        /// 获取当前屏幕DPI缩放因子（带缓存）
        /// </summary>
        /// <returns>DPI缩放因子</returns>
        public static float GetCurrentDpiScaleFactor()
        {
            // The factor is measured at most once per reset. Later calls return the stored value,
            // including the 1.0 fallback stored after a failed measurement.
            if (_cachedDpiScale.HasValue)
            {
                // This value is shared by the width properties and by every scaled width table, so
                // all widths built between resets agree on one scale.
                return _cachedDpiScale.Value;
            }
            
            try
            {
                // A Graphics created for a zero window handle reads the screen's DPI rather than a
                // particular form's. It is disposed when the block ends because only the DpiX
                // value is needed.
                using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
                {
                    // Only the horizontal DPI is read; the vertical DPI plays no part in any
                    // width.
                    float dpiX = graphics.DpiX;
                    // The factor is relative to 144 DPI, not 96. At 144 DPI it is 1.0, at 96 DPI
                    // it is 96 / 144 ≈ 0.667, and at 192 DPI it is about 1.333. So the base widths
                    // in this class are pixel counts at 144 DPI.
                    _cachedDpiScale = dpiX / 144f; // 144 DPI = 150% 基准
                    // The result is stored before it is returned, so the next call skips creating
                    // a Graphics.
                    return _cachedDpiScale.Value;
                }
            }
            catch (System.Exception)
            {
                // Any failure to read the DPI falls back to no scaling. The fallback is cached as
                // well, so the measurement is not tried again until ResetDpiCache runs.
                _cachedDpiScale = 1.0f;
                return _cachedDpiScale.Value;
            }
        }

        #endregion

        /// <summary>
        /// 获取DPI调整后的默认列宽度
        /// </summary>
        public static int DefaultColumnWidth
        {
            get
            {
                // The factor is read on every access and this property keeps no cache of its own,
                // so it picks up a new factor right after ResetDpiCache.
                float dpiScale = DatabaseConstants.GetCurrentDpiScaleFactor();
                // At 96 DPI: 100 × 0.667 = 66.67, which the int cast truncates to 66; that is
                // above the floor of 40, so 66 is returned. At 144 DPI the result is 100. The
                // floor of 40 only applies when the factor is below 0.4, which is under 57.6 DPI.
                return Math.Max((int)(DatabaseConstants.BaseDefaultColumnWidth * dpiScale), 40);
            }
        }

        /// <summary>
        /// 获取DPI调整后的最小列宽度
        /// </summary>
        public static int MinimumColumnWidth
        {
            get
            {
                // Reads the factor on each access, like DefaultColumnWidth, so a DPI reset needs
                // no extra step here.
                float dpiScale = DatabaseConstants.GetCurrentDpiScaleFactor();
                // At 96 DPI, 60 × 0.667 gives about 40 before truncation. The floor of 30 takes
                // effect only when the factor falls below 0.5, which is under 72 DPI; at exactly
                // 72 DPI the result is 30.
                return Math.Max((int)(DatabaseConstants.BaseMinimumColumnWidth * dpiScale), 30);
            }
        }

        /// <summary>
        /// 根据表名获取字段宽度映射（不区分大小写）
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <returns>字段宽度映射字典</returns>
        public static Dictionary<string, int> GetFieldWidthMapping(string tableName)
        {
            // A null table name is treated as the item table. The name is lower-cased, so
            // "Monster", "MONSTER" and "monster" share one cache entry.
            string lowerTableName = tableName?.ToLower() ?? "stditems";

            // The scaled mapping is built once per lower-cased name and reused until ResetDpiCache
            // clears the cache. The widths therefore keep the DPI factor that was in effect when
            // the table was first requested.
            if (!_caseInsensitiveMappingCache.ContainsKey(lowerTableName))
            {
                // Any name other than the three known tables falls back to the item widths. It is
                // still cached under its own lower-cased name, so each distinct unknown name adds
                // its own entry, all holding the item widths.
                var baseMapping = lowerTableName switch
                {
                    "stditems" => StdItemsFieldWidths,
                    "monster" => MonsterFieldWidths,
                    "magic" => MagicFieldWidths,
                    _ => StdItemsFieldWidths
                };

                // The factor is read once for the whole table, so every width in one mapping uses
                // the same scale.
                float dpiScale = GetCurrentDpiScaleFactor();
                // The copy compares keys without regard to case, so a column reported as "idx" or
                // "IDX" still finds the "Idx" width, even though the public source tables compare
                // keys case-sensitively.
                var adjustedMapping = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // The public source dictionary is only read, never changed. Its values stay the
                // 144 DPI base widths, so later rebuilds after a reset start from unchanged
                // numbers.
                foreach (var kvp in baseMapping)
                {
                    // The cast truncates rather than rounds. At 96 DPI, "Name" at 200 becomes
                    // (int)(133.3) = 133, and "Job" at 60 becomes about 40.
                    int adjustedWidth = (int)(kvp.Value * dpiScale);
                    // The floor keeps very small factors from producing unusable columns. At 96
                    // DPI it matters only for base widths below 45, and the smallest base width in
                    // these tables is 60, so in practice it applies only at much lower DPI.
                    adjustedWidth = Math.Max(adjustedWidth, 30);
                    // Entries are written with the indexer rather than Add. If two source keys
                    // differed only in case, the later one would replace the earlier one here
                    // instead of throwing.
                    adjustedMapping[kvp.Key] = adjustedWidth;
                }

                // Every caller gets this same dictionary instance. A change a caller makes to it
                // is therefore seen by all later calls for that table name until the cache is
                // cleared.
                _caseInsensitiveMappingCache[lowerTableName] = adjustedMapping;
            }

            return _caseInsensitiveMappingCache[lowerTableName];
        }

        /// <summary>
        /// 根据表名获取字段中文标识映射（不区分大小写）
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <returns>字段中文标识映射字典</returns>
        public static Dictionary<string, string> GetFieldChineseMapping(string tableName)
        {
            // Uses the same null-to-items and lower-casing rules as GetFieldWidthMapping, so both
            // lookups for one table name resolve to the same source table.
            string lowerTableName = tableName?.ToLower() ?? "stditems";

            // This cache holds nothing that depends on DPI, so ResetDpiCache leaves it alone and
            // each entry lasts for the rest of the process.
            if (!_caseInsensitiveChineseMappingCache.ContainsKey(lowerTableName))
            {
                // Unknown names get the item labels, as with the widths. The item labels include
                // keys such as "ID", "reserved_2" and "Value9" that have no entry in the item
                // widths, so a width lookup for those columns finds nothing.
                var baseMapping = lowerTableName switch
                {
                    "stditems" => StdItemsFieldChineseMapping,
                    "monster" => MonsterFieldChineseMapping,
                    "magic" => MagicFieldChineseMapping,
                    _ => StdItemsFieldChineseMapping
                };

                // Copying into an OrdinalIgnoreCase dictionary lets "overlap" find the "Overlap"
                // label and "NAME" find "Name", while the public tables stay as declared.
                var chineseMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kvp in baseMapping)
                {
                    // Labels are copied unchanged. Where two columns share a label, such as "MC"
                    // and "MC2", both keep it.
                    chineseMapping[kvp.Key] = kvp.Value;
                }

                // As with the widths, the cached instance is shared by all callers for that table
                // name.
                _caseInsensitiveChineseMappingCache[lowerTableName] = chineseMapping;
            }

            return _caseInsensitiveChineseMappingCache[lowerTableName];
        }

        /// <summary>
        /// 重置DPI缓存（用于窗体DPI变化后重新计算）
        /// </summary>
        public static void ResetDpiCache()
        {
            // Clearing the factor makes the next GetCurrentDpiScaleFactor call measure the screen
            // again instead of returning the old value or the 1.0 fallback.
            _cachedDpiScale = null;
            // The scaled width tables are dropped because they contain the old factor, and the
            // next request rebuilds them from the base widths. The label cache is kept since
            // labels do not depend on DPI.
            _caseInsensitiveMappingCache.Clear();
        }
    }
}
