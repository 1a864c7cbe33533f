namespace Lormedex.ServiceUtils
{
    /// <summary>
    /// What to do on a failure of the service, and after how many milliseconds.
    /// </summary>
    public class FailureAction
    {
        public RecoverAction Type;
        public int Delay;

        public FailureAction(RecoverAction type, int delay)
        {
            Type = type;
            Delay = delay;
        }
    }
}
