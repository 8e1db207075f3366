/*
 * A view model for a modal message dialog whose kind, fixed at construction, picks both the icon
 * path and which button set is shown: OK alone, or Yes and No. Title, subtitle and either plain
 * text or a hosted control are exposed as change-notifying properties for binding. Each button
 * command builds a DlgReturnObject with the matching result and passes it to OnClose from the base
 * class, which forwards it to whatever close callback the owner has assigned.
 */
using System;
using Melvitia.GUICompoment.MVVMCommon;
using System.Windows.Controls;
using System.Windows;

namespace Melvitia.Setup.VM.Dialogs
{
    public class DlgVM : DlgVMBase
    {
        /// <summary>
        /// Kept only in this field with no setter, so Icon and both visibility properties stay
        /// fixed after construction and never raise change notifications.
        /// </summary>
        DlgTypeEnum dlgType;
        string title;
        string title2;
        string text;
        UserControl textView;

        public DlgVM(DlgTypeEnum dlgType, string title, string title2, string text)
        {
            this.dlgType = dlgType;
            Title = title;
            Title2 = title2;
            Text = text;
            InitCmds();
        }

        /// <summary>
        /// Delegates with an empty subtitle.
        /// </summary>
        public DlgVM(DlgTypeEnum dlgType, string title, string text) : this(dlgType, title, "", text) { }
        /// <summary>
        /// Chains to the text constructor with an empty string as text, so Title2 and Text are both
        /// empty and TextView carries the dialog content.
        /// </summary>
        public DlgVM(DlgTypeEnum dlgType, string title, UserControl textView)
            : this(dlgType, title, "")
        {
            TextView = textView;
        }

        public string Icon
        {
            get
            {
                switch (dlgType)
                {
                    case DlgTypeEnum.Information:
                        return @"/Setup;component/pics/Dialog/Information.png";
                    case DlgTypeEnum.Warning:
                        return @"/Setup;component/pics/Dialog/Warning.png";
                    case DlgTypeEnum.Error:
                        return @"/Setup;component/pics/Dialog/Error.png";
                    case DlgTypeEnum.Question:
                        return @"/Setup;component/pics/Dialog/Question.png";
                }
                // Reached for any dlgType outside the four cases above, so a new dialog kind needs
                // an icon entry here or binding Icon will throw.
                throw new NotImplementedException("DlgVM.Icon");
            }
        }

        public string Title { get { return title; } set { title = value; OnPropertyChanged(nameof(Title)); } }
        public string Title2 { get { return title2; } set { title2 = value; OnPropertyChanged(nameof(Title2)); } }
        public string Text { get { return text; } set { text = value; OnPropertyChanged(nameof(Text)); } }
        public UserControl TextView { get { return textView; } set { textView = value; OnPropertyChanged(nameof(TextView)); } }
        public Visibility OKButtonVisibility
        {
            get
            {
                // Information, Warning and Error get the OK button while Question hides it and
                // shows Yes/No instead, so exactly one button set is visible for each of the four
                // kinds.
                if (dlgType == DlgTypeEnum.Information || dlgType == DlgTypeEnum.Warning || dlgType == DlgTypeEnum.Error)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        public Visibility YesNoButtonVisibility
        {
            get
            {
                if (dlgType == DlgTypeEnum.Question)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public RelayCommand OKCmd { get; private set; }
        public RelayCommand YesCmd { get; private set; }
        public RelayCommand NoCmd { get; private set; }

        /// <summary>
        /// Called only from the four-argument constructor; the other constructors get their
        /// commands through chaining to it.
        /// </summary>
        void InitCmds()
        {
            OKCmd = new RelayCommand(delegate (object o)
            {
                OnClose(new DlgReturnObject()
                {
                    Result = DlgReturnEnum.OK,
                });
            });
            YesCmd = new RelayCommand(delegate (object o)
            {
                OnClose(new DlgReturnObject()
                {
                    Result = DlgReturnEnum.Yes,
                });
            });
            NoCmd = new RelayCommand(delegate (object o)
            {
                OnClose(new DlgReturnObject()
                {
                    Result = DlgReturnEnum.No,
                });
            });
        }
    }
}
