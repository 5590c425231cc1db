/*
 * Decides whether an update check is due from a scheduling id, the last check time and the local
 * clock. A first run, a last check more than a day in the future, or a gap of StaleDays or more
 * forces a check. Otherwise at least MinIntervalDays must pass and the id's third of the month (id
 * % 3) must match today's third; every path sets a reason text.
 */
namespace Elvavio.Engine.Persistence;

/// <summary>更新调度的纯算法部分——只依赖 userId，无 IO。</summary>
public static class UpdateSchedule
{
    /// <summary>距上次检查 ≥ 这个天数才进入候选范围。</summary>
    public const int MinIntervalDays = 25;

    /// <summary>距上次检查 ≥ 这个天数就强制检查（兜底，防止客户端长期不开）。</summary>
    public const int StaleDays = 90;

    /// <summary>
    /// 用户档位（ID % 3）：0=上旬目标，1=中旬目标，2=下旬目标。
    /// 传入的是 SchedulingId，非正数一律归上旬。
    /// </summary>
    public static int GetUserThird(long schedulingId)
    {
        if (schedulingId <= 0) { return 0; }
        // Positive ids map to 0, 1 or 2; for example id 7 gives 1, the middle third.
        return (int)(schedulingId % 3);
    }

    /// <summary>当前日期档位：1-10 = 上旬(0)，11-20 = 中旬(1)，21-31 = 下旬(2)。</summary>
    public static int GetDateThird(DateTime localDate)
    {
        var day = localDate.Day;
        if (day <= 10) { return 0; }
        if (day <= 20) { return 1; }
        return 2;
    }

    public static string ThirdName(int third) => third switch
    {
        0 => "上旬",
        1 => "中旬",
        _ => "下旬",
    };

    /// <summary>
    /// 给定用户和本地现状，判断现在是否应当发起检查。
    /// </summary>
    public static bool ShouldCheckNow(long schedulingId, DateTime lastCheckUtc, DateTime localNow, out string reason)
    {
        // 从未检查过：立即检查
        if (lastCheckUtc == DateTime.MinValue)
        {
            reason = "首次检查";
            return true;
        }

        // 友情保险： lastCheckUtc 在外时钟未来，说明系统时间被改过 → 跳过间隔+日期档位检测 直接触发一次
        if (lastCheckUtc > localNow.ToUniversalTime().AddDays(1))
        {
            reason = "上次检查时间晚于当前时间（系统时钟可能被修改），重新检查";
            return true;
        }

        // localNow is converted to UTC before subtracting. A last check up to one day ahead passes
        // the guard above and yields a negative count, which then fails the interval test below.
        var daysSince = (localNow.ToUniversalTime() - lastCheckUtc).TotalDays;

        // 友情保险2：90天兜底，客户端必须按时联网
        if (daysSince >= StaleDays)
        {
            reason = $"已 {daysSince:0} 天未检查（超过 {StaleDays} 天），立即检查";
            return true;
        }

        if (daysSince < MinIntervalDays)
        {
            reason = $"距上次检查 {daysSince:0} 天，未到 {MinIntervalDays} 天间隔";
            return false;
        }

        var userThird = GetUserThird(schedulingId);
        var dateThird = GetDateThird(localNow);
        if (userThird != dateThird)
        {
            reason = $"ID {schedulingId} 属{ThirdName(userThird)}，今天是{ThirdName(dateThird)}，不在本档";
            return false;
        }

        reason = $"ID {schedulingId} 属{ThirdName(userThird)}，今天是{ThirdName(dateThird)}，" +
                 $"距上次 {daysSince:0} 天，开始检查";
        return true;
    }
}
