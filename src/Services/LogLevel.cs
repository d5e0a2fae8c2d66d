namespace SyneFen.Services
{
    /// <summary>Gravidade de uma entrada de log (INFO, AVISO, ERRO).</summary>
    public enum LogLevel
    {
        Info,
        Warning,
        Error
    }
}
