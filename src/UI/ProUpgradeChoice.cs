namespace ElroRia.UI
{
    /// <summary>What the user chose in the upgrade window; closing it without a choice is Dismiss.</summary>
    public enum ProUpgradeChoice
    {
        Dismiss,
        TalkToUs,
        SendToAdmin
    }
}
