/*
 * Holds a fixed array of one hundred greeting strings and hands them out either as one read-only
 * list or one at a time at random. Both members read the same private array, so the list and the
 * picker always agree on content and order.
 */
namespace TaltaTra.Services;

/// <summary>
/// 启动时随机展示的 100 句温柔问候；这里无任何网络、资源或状态依赖。
/// </summary>
internal static class StartupRomanticMessages
{
    /// <summary>
    /// Nothing in the class writes to this array after it is initialized, so its length of 100
    /// fixes the picker's range. Random.Shared.Next(100) yields an index from 0 to 99, and every
    /// entry has an equal chance. Adding or removing entries changes that range with no other
    /// edits. If the array were empty, Next(0) would return 0 and indexing entry 0 would throw.
    /// </summary>
    private static readonly string[] Messages =
    [
        "开机的第一束光，GGon陪你点亮。",
        "GGon已醒来，等你开启今天的故事。",
        "今天也有玩家伴侣，陪你慢慢发光。",
        "屏幕亮起时，GGon把温柔留给你。",
        "新的一天，玩家伴侣陪你从容出发。",
        "GGon在桌面等你，也等一场好心情。",
        "晨光落在键盘上，玩家伴侣向你问好。",
        "GGon送来一句早安，愿今天轻盈。",
        "每次开机，都是与玩家伴侣的新遇见。",
        "把今天交给期待，GGon陪你起步。",
        "玩家伴侣的浪漫，是陪你认真玩一场。",
        "GGon陪你看风景，也陪你追逐热爱。",
        "这一程有玩家伴侣，愿你玩得自在。",
        "GGon不催你赶路，陪你享受这一刻。",
        "热爱不用独行，玩家伴侣与你同频。",
        "GGon把陪伴写在每一次亮屏里。",
        "玩家伴侣守着小小桌面，等你的笑意。",
        "GGon陪你把普通一天，玩成好回忆。",
        "愿每次相遇，玩家伴侣都带来暖意。",
        "GGon的心意，藏在一句欢迎回来。",
        "玩家伴侣陪你赴约，去见喜欢的战场。",
        "GGon陪你等下一局，也期待下一次笑。",
        "这一局尽兴就好，玩家伴侣陪你。",
        "和GGon一起，把热爱写进今日战报。",
        "玩家伴侣陪你迎风，胜负之外也有光。",
        "GGon陪你看落日，再去打一场好局。",
        "握紧鼠标的瞬间，玩家伴侣为你加油。",
        "GGon陪你出发，也欢迎你满心欢喜归来。",
        "每张地图都有风景，玩家伴侣陪你发现。",
        "GGon愿你的下一局，有惊喜也有笑意。",
        "GGon让这一盏屏幕，盛下你的热爱。",
        "灯光轻轻亮起，玩家伴侣陪你入场。",
        "GGon在桌面留一束光，迎接你的归来。",
        "玩家伴侣陪你，直到星光落满窗台。",
        "键盘映着微光，GGon陪你收藏快乐。",
        "玩家伴侣把晚风，写成桌面上的问候。",
        "GGon陪你点亮屏幕，也珍惜窗外月色。",
        "你的热爱像星星，玩家伴侣陪你仰望。",
        "GGon愿这一小片光，照见你的好心情。",
        "玩家伴侣陪你，把夜色玩得温柔一点。",
        "欢迎回来，GGon为今天留了一句暖话。",
        "玩家伴侣等到你啦，先给自己一个微笑。",
        "GGon陪你歇歇脚，再继续喜欢的事。",
        "回到熟悉的桌面，玩家伴侣向你招手。",
        "GGon的欢迎，是为你留着的轻声问候。",
        "今天辛苦了，玩家伴侣陪你放松一会。",
        "GGon愿你的归来，带着风和好消息。",
        "玩家伴侣陪你，把疲惫放在这一刻之外。",
        "屏幕上的GGon，送你一份小小欢喜。",
        "玩家伴侣欢迎你，把今天的故事接着写。",
        "GGon陪你等待好友，快乐值得一起分享。",
        "玩家伴侣祝你和队友，都有明亮的心情。",
        "GGon陪你开一局，也祝你遇见好队友。",
        "玩家伴侣陪你，把默契留在每次配合里。",
        "GGon愿你的语音里，笑声比叹息多一些。",
        "玩家伴侣陪你见朋友，热爱也能很温暖。",
        "GGon陪你等集合，愿今夜有愉快的相聚。",
        "玩家伴侣愿每次组队，都多一份好回忆。",
        "GGon陪你分享快乐，也记得给朋友鼓励。",
        "玩家伴侣与你同行，把好心情带进队伍。",
        "GGon提醒你，喝口水再迎接下一场。",
        "玩家伴侣陪你热爱，也愿你照顾好自己。",
        "GGon愿你尽兴，也给眼睛留一点休息。",
        "玩家伴侣陪你慢下来，快乐不必赶时间。",
        "GGon陪你玩一会，也祝你睡一个好觉。",
        "玩家伴侣愿你的每一天，都有松弛的片刻。",
        "GGon在桌面轻声说，别忘了伸个懒腰。",
        "玩家伴侣陪你认真玩，也陪你安心收尾。",
        "GGon愿你关上屏幕时，仍有满心温暖。",
        "玩家伴侣祝你，游戏和生活都各有欢喜。",
        "GGon陪你奔赴热爱，不急着定义结果。",
        "玩家伴侣陪你练习，期待每一次小进步。",
        "GGon愿你的勇气，像开机时的光一样亮。",
        "玩家伴侣陪你再试一次，也尊重你的停顿。",
        "GGon把祝福送给你，愿努力都有回响。",
        "玩家伴侣陪你追梦，也欣赏途中的风景。",
        "GGon愿今天的你，比昨天多一点轻松。",
        "玩家伴侣陪你积攒，属于自己的高光。",
        "GGon愿你的热爱，越走越有自己的模样。",
        "玩家伴侣陪你向前，步子小也很可贵。",
        "GGon陪你听窗外的雨，等心里的晴天。",
        "玩家伴侣陪你，让风把烦恼带远一点。",
        "GGon把星光写成问候，送给开机的你。",
        "玩家伴侣陪你收藏，平凡日子里的浪漫。",
        "GGon愿你的桌面，有光也有喜欢的故事。",
        "玩家伴侣陪你，把今天过成柔软的一页。",
        "GGon送你一阵轻风，愿思绪自在飞扬。",
        "玩家伴侣陪你看云，热爱也可以很轻盈。",
        "GGon把小小期待，放在每次开机之前。",
        "玩家伴侣陪你，让好心情从桌面出发。",
        "GGon陪你听一首歌，给今天一个温柔结尾。",
        "玩家伴侣祝你今晚，有好局也有好梦。",
        "GGon愿你的夜晚，热闹过后也能安宁。",
        "玩家伴侣陪你道晚安，明天再见也很好。",
        "GGon陪你收好今天，留一份期待给明天。",
        "玩家伴侣愿星光，轻轻落在你的梦里。",
        "GGon陪你告别疲惫，愿今夜睡得踏实。",
        "玩家伴侣陪你，把快乐带到明天的早晨。",
        "GGon在每次亮屏时，说一声很高兴见你。",
        "从早安到晚安，玩家伴侣愿你常有欢喜。"
    ];

    /// <summary>
    /// Array.AsReadOnly wraps the same array instead of copying it, so callers see the entries in
    /// declaration order and cannot change them through this property. The wrapper is created once,
    /// when the class is initialized.
    /// </summary>
    internal static IReadOnlyList<string> All { get; } = Array.AsReadOnly(Messages);

    /// <summary>随机挑一句；不读取或写入任何状态。</summary>
    internal static string PickRandom() => Messages[Random.Shared.Next(Messages.Length)];
}
