/*
 * A base for dialog view models that turns a button command into a close request by handing a
 * result object to a callback set by the dialog's owner. A result carries the chosen button, and
 * the password dialog's subclass adds the typed password when OK is chosen.
 */
using Melvitia.GUICompoment.MVVMCommon;

namespace Melvitia.Setup.VM.Dialogs
{
    public class DlgVMBase : ViewModelBase
    {
        /// <summary>
        /// Set by whoever shows the dialog; it receives the result object built by the subclass's
        /// commands.
        /// </summary>
        public CloseDlgDelegate CloseDlg { get; set; }

        public void OnClose(DlgReturnObject returnObject)
        {
            // With no callback assigned the request is dropped and nothing closes.
            if (CloseDlg != null)
            {
                CloseDlg(returnObject);
            }
        }
    }
    
    public class DlgReturnObject
    {
        public DlgReturnEnum Result { get; set; }
    }

    public class EnterPwdDlgVM : DlgVMBase
    {
        public EnterPwdDlgVM(string user, string userDetail)
        {
            User = user;
            UserDetail = userDetail;
            InitCmds();
        }

        /// <summary>
        /// Starts empty rather than null, so OK with nothing typed returns an empty password.
        /// </summary>
        string password = "";
        string user;
        string userDetail;

        public string Password { get { return password; } set { password = value; OnPropertyChanged(nameof(Password)); } }
        public string User { get { return user; } set { user = value; OnPropertyChanged(nameof(User)); } }
        public string UserDetail { get { return userDetail; } set { userDetail = value; OnPropertyChanged(nameof(UserDetail)); } }

        public RelayCommand OKCmd { get; private set; }
        public RelayCommand CancelCmd { get; private set; }

        void InitCmds()
        {
            OKCmd = new RelayCommand(delegate (object o)
            {
                OnClose(new EnterPwdDlgReturnObject()
                {
                    Result = DlgReturnEnum.OK,
                    Password = Password,
                });
            });
            CancelCmd = new RelayCommand(delegate (object o)
            {
                // Cancel leaves Password unset in the result, so a caller reading it after Cancel
                // gets null.
                OnClose(new EnterPwdDlgReturnObject()
                {
                    Result = DlgReturnEnum.Cancel,
                });
            });
        }
    }
    public class EnterPwdDlgReturnObject : DlgReturnObject
    {
        public string Password { get; set; }
    }
}
