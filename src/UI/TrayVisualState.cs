namespace SyneFen.UI
{
    /// <summary>Estado resumido mostrado pelo icone da bandeja.</summary>
    public enum TrayVisualState
    {
        Active,
        Syncing,
        Paused,
        Warning
    }
}
