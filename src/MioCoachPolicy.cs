internal sealed class MioCoachPolicy
{
    public int Mode;
    public int Shown;
    public int Successes;
    public string Day = "";
    public int Today;
    public double Last;

    public bool Eligible(double now, string day)
    {
        // Mode 2 blocks tips entirely; mode 1 ignores all caps except a 10-second gap.
        if (Mode == 2)
        {
            return false;
        }
        if (Mode == 1)
        {
            return now - Last >= 10;
        }
        // A new day string means today's count is stale, so the daily cap of two applies only when
        // Day still matches.
        return Shown < 6 && Successes < 3 && (Day != day || Today < 2) && now - Last >= 600;
    }

    /// <summary>
    /// Counts one display, resetting the daily counter first when the day changes.
    /// </summary>
    public void Impression(double now, string day)
    {
        if (Day != day)
        {
            Day = day;
            Today = 0;
        }
        Today++;
        Shown++;
        Last = now;
    }
}
