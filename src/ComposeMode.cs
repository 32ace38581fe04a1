namespace QuarkQlip
{
    /// <summary>
    /// 複数カードを合成する順序（ClickOrder: クリック順、OldToNew: 古い→新しい）
    /// </summary>
    public enum ComposeMode
    {
        ClickOrder,
        OldToNew
    }
}
