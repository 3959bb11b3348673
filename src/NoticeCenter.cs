/*
 * Combines the latest in-memory notice list with the persisted list of dismissed ids. Update and
 * Dismiss raise Changed so windows re-read Current.
 */
using System.Collections.Generic;
using System.Linq;
using Sylavia.Shared;
using static Sylavia.Shared.APIClient;

namespace Sylavia;

/// 维护公告缓存：集中存最新一份公告，主窗口据此显示一条当前生效的公告，并处理本机「不再显示」。
public static class NoticeCenter
{
    private const int MaxDismissed = 50;

    private static List<Notice> notices = [];
    private static List<string> dismissed = SharedSettings.DismissedNotices;

    /// 当前生效的公告中、未被本机「不再显示」的第一条。
    public static Notice? Current => notices.FirstOrDefault(n => !dismissed.Contains(n.Id));

    public static void Update(List<Notice>? list)
    {
        // A null list keeps the previous notices, while an empty list clears them.
        if (list == null)
        {
            return;
        }
        notices = list;
        Changed?.Invoke();
    }

    public static void Dismiss(string id)
    {
        if (dismissed.Contains(id))
        {
            return;
        }
        // Keeps only the 50 most recent ids, so with 50 stored, adding one drops the oldest.
        dismissed = dismissed.Append(id).TakeLast(MaxDismissed).ToList();
        SharedSettings.DismissedNotices = dismissed;
        Changed?.Invoke();
    }

    public static event System.Action? Changed;
}
