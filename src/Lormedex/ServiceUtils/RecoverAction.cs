namespace Lormedex.ServiceUtils
{
    /// <summary>
    /// The action to occur in the case of the service failing. 
    /// </summary>
    public enum RecoverAction
    {
        None = 0,
        Restart = 1,
        Reboot = 2,
        RunCommand = 3
    }
}
