namespace Quarivio.Views
{
    public enum ToastType
    {
        Info,
        Success,
        Warning,
        Error
    }
}
