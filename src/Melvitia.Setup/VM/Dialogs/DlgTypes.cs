/*
 * Kinds and results of setup dialogs, and the callback type that closes a dialog with its return
 * object.
 */
namespace Melvitia.Setup.VM.Dialogs
{
    public enum DlgTypeEnum
    {
        Information,
        Warning,
        Error,
        Question
    }

    public enum DlgReturnEnum
    {
        OK,
        Cancel,
        Yes,
        No
    }

    public delegate void CloseDlgDelegate(DlgReturnObject returnObject);
}
