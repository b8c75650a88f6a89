/*
 * Carries a monster name and a text content as event data; both are set in the constructor and are
 * read-only afterwards.
 */
using System;

namespace AldaLia
{
    /// <summary>
    /// 爆率保存事件参数
    /// </summary>
    public class DropRateSavedEventArgs : EventArgs
    {
        public string MonsterName { get; }

        public string Content { get; }

        public DropRateSavedEventArgs(string monsterName, string content)
        {
            MonsterName = monsterName;
            Content = content;
        }
    }
}
