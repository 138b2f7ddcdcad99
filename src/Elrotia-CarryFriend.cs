namespace LordaBex
{
    /// <summary>
    /// Values run from zero in declaration order, so 背上 is 0.
    /// </summary>
    public enum CarryPosition
    {
        背上, 头顶上, 环绕飞行, 垂直背起, 火车队列, 身前怀抱
    }

    /// <summary>
    /// Likewise 中文 is 0 and English is 1.
    /// </summary>
    public enum DisplayLanguage
    {
        中文, English
    }
}
