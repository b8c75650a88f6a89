
namespace AldaLia
{
    /// <summary>
    /// 特殊条件解析：由 Need 和 NeedLevel 两个值得出与 NeedConditionEditorForm 相同的说明文字
    /// NeedLevel 打包方式：高位 = NeedLevel / 65536，低位 = NeedLevel % 65536
    /// </summary>
    public static class NeedConditionParser
    {
        /// <summary>
        /// 解析特殊条件，无法识别时返回空字符串（调用方显示原始值）
        /// </summary>
        public static string ParseNeedCondition(string? need, string? needLevel)
        {
            string value = need?.Trim() ?? string.Empty;
            int digits = 0;
            while (digits < value.Length && digits < 3 && char.IsDigit(value[digits])) digits++;
            if (digits == 0 || !long.TryParse(needLevel?.Trim(), out long level)) return string.Empty;

            long high = level / 65536;
            long low = level % 65536;
            switch (int.Parse(value.Substring(0, digits)))
            {
                case 0: return $"佩带需等级 {level} 级";
                case 1: return $"佩带需 {level} 点攻击";
                case 2: return $"佩带需 {level} 点魔法";
                case 3: return $"佩带需 {level} 点道术";
                case 4: return $"佩带需转生等级 {level} 转";
                case 5: return $"佩带需 {level} 点声望";
                case 6: return "佩戴需要加入行会";
                case 7: return "佩带需成为沙巴克成员";
                case 8: return "佩带需成为会员";
                case 10: return JobText(high, low, "等级");
                case 11: return JobText(high, low, "攻击");
                case 12: return JobText(high, low, "魔法");
                case 13: return JobText(high, low, "道术");
                case 40: return RebirthText(high, low, "等级");
                case 41: return RebirthText(high, low, "攻击");
                case 42: return RebirthText(high, low, "魔法");
                case 43: return RebirthText(high, low, "道术");
                case 44: return RebirthText(high, low, "声望");
                case 50: return PrestigeText(high, low, "等级");
                case 51: return PrestigeText(high, low, "攻击");
                case 52: return PrestigeText(high, low, "魔法");
                case 53: return PrestigeText(high, low, "精神力");
                case 60: return "佩带需成为行会掌门";
                case 70: return "佩带需成为沙城城主";
                case 81:
                case 82:
                    return high == 0 && low == 0 ? "佩带需指定会员类型且会员等级" : $"佩带需会员类型 {high} 且会员等级 {low}";
                case 101: return $"计时物品 {level} 分钟后消失";
                default: return string.Empty;
            }
        }

        // 职业取低位：0 战士、1 法师、2 道士，其它按战士
        private static string JobText(long level, long job, string attrName)
        {
            string profession = job == 1 ? "法师" : job == 2 ? "道士" : "战士";
            return level == 0 ? $"佩带需 {profession} 职业且{attrName}" : $"佩带需 {profession} 职业且{attrName} {level}";
        }

        private static string RebirthText(long level, long rebirth, string attrName)
        {
            return level == 0 && rebirth == 0 ? "佩带需指定转生等级且" + attrName : $"佩带需 {rebirth} 转且{attrName} {level}";
        }

        private static string PrestigeText(long level, long prestige, string attrName)
        {
            return level == 0 && prestige == 0 ? "佩带需" + attrName + "且声望" : $"佩带需{attrName} {level} 且声望 {prestige}";
        }
    }
}
